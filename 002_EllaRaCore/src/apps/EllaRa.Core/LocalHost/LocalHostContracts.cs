namespace EllaRa.Core.LocalHost;

/// <summary>Runs one command for the local host.</summary>
public interface IExecRunner
{
    ExecResult Run(ExecRequest request);
}

/// <summary>Asks the user to consent to a local operation.</summary>
public interface ILocalConsentPrompt
{
    ConsentDecision Ask(LocalConsentRequest request);
}

/// <summary>Inspects local paths.</summary>
public interface ILocalFileProbe
{
    IReadOnlyList<string> ShallowRoots { get; }

    string Expand(string path);

    LocalFileInfo Describe(string path);
}

/// <summary>Whether the user opted out of full access.</summary>
public interface ILocalFullAccessPreference
{
    bool OptedOut { get; set; }
}

/// <summary>Asks the user for a local access grant.</summary>
public interface ILocalGrantPrompt
{
    bool AskGrant();
}

/// <summary>Asks the user whether a target may be written.</summary>
public interface ILocalWriteGrantPrompt
{
    bool AskWrite(string directory, string target);
}

/// <summary>Posts a local notification.</summary>
public interface INotifier
{
    void Post(string title, string body, string agentId);
}

/// <summary>Canonical path form and the comparison used for it.</summary>
public interface IPathCanonicalizer
{
    string Canonical(string path);

    StringComparison Comparison { get; }
}

/// <summary>The chosen workspace folder.</summary>
public interface IWorkspacePreference
{
    string WorkspacePath { get; set; }
}

/// <summary>Granted writable roots.</summary>
public interface IWriteGrantPreference
{
    bool AllWritable { get; set; }

    IReadOnlyList<string> WritableRoots { get; set; }
}
