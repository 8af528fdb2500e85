namespace IxnoLix.Soforthilfe;

/// <summary>Progress of a single file transfer as shown to the customer.</summary>
internal sealed record CustomerFileTransferProgress(
    string Id, string Name, string Status, long Bytes, long Total, int Percent, bool Active);
