/// <summary>
/// Positional record pairing a long Id with a Pin string, compared by value.
/// </summary>
internal record LoginDto(long Id, string Pin);
