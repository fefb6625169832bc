namespace EllaRa.Core.LocalHost;

/// <summary>Runs one command for the local host.</summary>
public interface IExecRunner
{
    ExecResult Run(ExecRequest request);
}

/// <summary>Asks the user to consent to a local operation.</summary>
public interface ILocalConsentPrompt
{
    /// <summary>
    /// Called synchronously from Authorize on the request's thread; the operation waits until it
    /// returns.
    /// </summary>
    ConsentDecision Ask(LocalConsentRequest request);
}

/// <summary>Inspects local paths.</summary>
public interface ILocalFileProbe
{
    IReadOnlyList<string> ShallowRoots { get; }

    string Expand(string path);

    LocalFileInfo Describe(string path);
}

/// <summary>Asks the user whether a target may be written.</summary>
public interface ILocalWriteGrantPrompt
{
    bool AskWrite(string directory, string target);
}

/// <summary>Posts a local notification.</summary>
public interface INotifier
{
    /// <summary>
    /// Notify passes the body as empty text when the call gives none.
    /// </summary>
    void Post(string title, string body, string agentId);
}

