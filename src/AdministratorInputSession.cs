namespace IxnoLix.Soforthilfe;

internal sealed class AdministratorInputSession : IDisposable
{
    /// <summary>The elevated helper side: "--administrator-input pipe".</summary>
    public static Task RunHelperAsync(string pipeName) => throw new NotImplementedException("Issue 6");

    public void Dispose() => throw new NotImplementedException("Issue 6");
}
