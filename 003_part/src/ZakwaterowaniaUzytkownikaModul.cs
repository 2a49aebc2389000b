/*
 * Declares two positional records, UslugaDto and ZgloszenieDto, that carry plain values and
 * compare by value.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

internal record UslugaDto(long UslugaId, decimal Ilosc);
internal record ZgloszenieDto(long PokojId, string Rodzaj, string Opis);
