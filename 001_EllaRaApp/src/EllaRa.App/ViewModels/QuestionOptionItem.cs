/*
 * View-model for one answer option. ChooseCommand calls the supplied callback with this item. The
 * command stays disabled when no callback was given or once IsChosen is set, so an answered option
 * cannot be picked again.
 */
namespace EllaRa.App.ViewModels;

/// <summary>
/// 问题卡里的一个选项：字母序号、选项文字和说明。单选时点一下就是作答；多选时点一下切换
/// <see cref="IsSelected"/>。作答之后以只读的 <see cref="IsChosen"/> 形式显示所选内容。
/// </summary>
public sealed class QuestionOptionItem : Observable
{
    private bool _isSelected;
    private bool _isChosen;

    public QuestionOptionItem(string letter, string label, string? description = null, Action<QuestionOptionItem>? choose = null)
    {
        Letter = letter;
        Label = label;
        Description = description ?? string.Empty;
        ChooseCommand = new RelayCommand(() => choose?.Invoke(this), () => choose != null && !_isChosen);
    }

    /// <summary>「A」「B」…；自由作答的答案没有序号，是空串。</summary>
    public string Letter { get; }

    public bool HasLetter => Letter.Length > 0;

    public string Label { get; }

    public string Description { get; }

    /// <summary>
    /// A description that is only whitespace counts as none.
    /// </summary>
    public bool HasDescription => Description.Trim().Length > 0;

    /// <summary>多选时本地勾上、还没提交。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>已作答的只读标记。</summary>
    public bool IsChosen
    {
        get => _isChosen;
        set
        {
            // Refresh runs only when Set reports a change, so the command's enabled state follows
            // IsChosen.
            if (Set(ref _isChosen, value)) ChooseCommand.Refresh();
        }
    }

    public RelayCommand ChooseCommand { get; }
}
