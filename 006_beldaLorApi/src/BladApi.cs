namespace beldaLor.Api;

/// <summary>Błąd zwracany klientowi API z kodem statusu HTTP.</summary>
internal sealed class BladApi : Exception
{
    /// <summary>
    /// Status defaults to 400 when the caller gives none.
    /// </summary>
    public BladApi(string message, int status = 400) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
