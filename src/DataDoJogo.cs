/*
 * Turns the save's packed game date into a DateOnly, or null when it is zero or falls outside the
 * accepted years and days.
 */
using System;

namespace FMActionLink.FMSH;

/// <summary>
/// O gameDate do SaveDateTime, gravado como (ano << 16) | diaDoAno, com o dia contado a partir de 1
/// </summary>
internal static class DataDoJogo
{
    /// <summary>
    /// O primeiro ano aceito na data do save
    /// </summary>
    public const int PrimeiroAnoAceito = 2000;
    private const int UltimoAnoAceito = 2200;

    public static DateOnly? Decodificar(uint bruto)
    {
        if (bruto == 0) return null;

        var ano = (int)(bruto >>> 16);
        // Only the low 9 bits are read as the day, so bits 9 to 15 are ignored.
        var diaDoAno = (int)(bruto & 0x1FF);

        if (ano < PrimeiroAnoAceito || ano > UltimoAnoAceito || diaDoAno < 1 || diaDoAno > 366)
            return null;

        var data = new DateOnly(ano, 1, 1).AddDays(diaDoAno - 1);
        // Day 366 of 2023 lands on 1 January 2024, so only leap years keep it; (2024 << 16) | 60
        // gives 29 February 2024.
        if (data.Year != ano) return null; // estourou de ano, que o save nao tem

        return data;
    }
}
