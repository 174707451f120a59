/*
 * Checks that the standings PDF is written into the given folder and contains every player's name.
 * The file also provides PageText, which turns a PDF's compressed content streams into searchable
 * text; the pairings and name-tent tests reuse it.
 */
using System.Text;
using Zugzwang.Domain.Entities;
using Zugzwang.Infrastructure.Services;

namespace Zugzwang.Tests.ImportExport;

public class PdfTests
{
    [Fact]
    public void Standings_pdf_is_written_in_the_export_folder_with_the_players_names()
    {
        var t = new Tournament { Name = "Open d'été", City = "Lyon" };
        // Sixty rows are enough that the standings cannot fit on one page.
        var data = Enumerable.Range(1, 60).Select(i => new PdfExportService.StandingData
        {
            Rank = i, PlayerName = $"JOUEUR{i} Prénom", Elo = 2000 - i, Score = 3.5m, Buchholz = 10.5m, RoundCells = ["3B+", "EXE"],
        }).ToList();
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        var path = PdfExportService.ExportStandings(t, data, 2, "B", "N", folder);

        Assert.Equal(folder, Path.GetDirectoryName(path));
        var bytes = File.ReadAllBytes(path);
        // A PDF file starts with the "%PDF" signature.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        var text = PageText(bytes);
        // Text is searched with parentheses around it because PDF content streams write text
        // strings as parenthesised literals.
        Assert.All(data, d => Assert.Contains($"({d.PlayerName})", text)); // sur deux pages
        Assert.Contains("(EXE)", text);
    }

    /// <summary>Texte des flux compressés (FlateDecode) du PDF, décodé en Latin-1 (polices WinAnsi).</summary>
    internal static string PageText(byte[] pdf)
    {
        var sb = new StringBuilder();
        // Latin-1 maps each byte to exactly one character, so a position in this string is also a
        // byte offset into pdf.
        var raw = Encoding.Latin1.GetString(pdf);
        // Each match is a stream start. The offset i + 9 skips the 7 characters of "stream\n" plus
        // the 2-byte zlib header, so DeflateStream receives raw deflate data.
        for (var i = raw.IndexOf("stream\n", StringComparison.Ordinal); i >= 0; i = raw.IndexOf("stream\n", i + 1, StringComparison.Ordinal))
        {
            // En-tête zlib (2 octets) sauté : DeflateStream ne vérifie pas la somme Adler-32 de fin.
            using var z = new System.IO.Compression.DeflateStream(new MemoryStream(pdf, i + 9, pdf.Length - i - 9), System.IO.Compression.CompressionMode.Decompress);
            // A stream that is not deflate data throws here and is skipped, so one uncompressed
            // stream does not stop the others from being read.
            try { sb.Append(new StreamReader(z, Encoding.Latin1).ReadToEnd()); }
            catch (InvalidDataException) { } // flux non compressé (métadonnées XML)
        }
        return sb.ToString();
    }
}
