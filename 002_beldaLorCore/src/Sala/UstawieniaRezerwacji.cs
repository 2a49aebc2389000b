/*
 * Immutable record of five integer settings, each with a default, so new UstawieniaRezerwacji()
 * works.
 */
namespace beldaLor.Core.Sala;

public sealed record UstawieniaRezerwacji(
    int GodzinaOd       = 10,
    int GodzinaDo       = 24,
    int CzasMinut       = 120,
    int OstrzezenieMinut = 120,
    int SpoznienieMinut  = 30
);
