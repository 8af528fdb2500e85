namespace IxnoLix.Soforthilfe;

internal sealed class SessionDataChannel : IDisposable
{
    public void Dispose() => throw new NotImplementedException("Issue 7");
}
