namespace IxnoLix.Soforthilfe;

internal sealed class RemoteCursorOverlay
{
    public void MoveTo(int x, int y) => throw new NotImplementedException("Issue 6");

    public void Hide() => throw new NotImplementedException("Issue 6");
}
