/*
 * Three label sizes, each named by its dimensions: 50x25, 60x30 and 80x40.
 */
using System.Text.Json;
using iTextSharp.text;
using iTextSharp.text.pdf;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;

namespace VelroNo.Shared.Pdf;

public enum LabelSize
{
    Size50x25,
    Size60x30,
    Size80x40
}
