/*
 * Checks that the spreadsheet loaders in ManagerExcelFile read typed records from .xlsx files
 * built on the fly. Each test writes a temporary workbook through Sheet, passes its path to a
 * loader and compares the parsed fields with the values it wrote. The cells mix numeric,
 * inline-string and shared-string encodings and comma or dot decimals, so the loader must handle
 * every form.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RtmFitter.Tools;
using Xunit;

namespace RtmFitter.Tests
{
    public class SpreadsheetTests
    {
        /// <summary>
        /// Writes an .xlsx whose first sheet holds the rows given from A1 on. A text starting with
        /// '=' is stored as a number ("=12.5"), one starting with '~' as an inline string, any
        /// other as a shared string; null leaves the cell out.
        /// </summary>
        static string Sheet(params string[][] rows)
        {
            // A fresh GUID per call keeps workbooks from different calls and tests from colliding
            // in the shared temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                SharedStringTable shared = new SharedStringTable();
                wb.AddNewPart<SharedStringTablePart>().SharedStringTable = shared;
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                SheetData data = new SheetData();
                ws.Worksheet = new Worksheet(data);
                // The workbook holds a single sheet, linked to the worksheet part through that
                // part's relationship id.
                wb.Workbook.AppendChild(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Hoja1" }));
                for (int r = 0; r < rows.Length; r++)
                {
                    Row row = new Row { RowIndex = (uint)(r + 1) };
                    for (int col = 0; col < rows[r].Length; col++)
                    {
                        string v = rows[r][col];
                        if (v == null) continue;
                        // The column letter is 'A' plus the index, so only columns A to Z can be
                        // written; for example, col 12 in the second row gives "M2".
                        Cell cell = new Cell { CellReference = (char)('A' + col) + (r + 1).ToString() };
                        // With no DataType set, the text after '=' is stored as a plain numeric
                        // value, so "=12.5" becomes 12.5.
                        if (v.StartsWith("="))
                            cell.CellValue = new CellValue(v.Substring(1));
                        else if (v.StartsWith("~"))
                        {
                            cell.DataType = CellValues.InlineString;
                            cell.InlineString = new InlineString(new Text(v.Substring(1)));
                        }
                        else
                        {
                            shared.AppendChild(new SharedStringItem(new Text(v)));
                            cell.DataType = CellValues.SharedString;
                            // This points at the item just appended: after the first shared string
                            // Count() is 1, so the cell holds "0". Equal texts are not merged and
                            // get separate entries.
                            cell.CellValue = new CellValue((shared.Count() - 1).ToString());
                        }
                        row.AppendChild(cell);
                    }
                    data.AppendChild(row);
                }
            }
            // The using block has already closed and saved the package here, so the loader can
            // open the file.
            return path;
        }

        [Fact]
        public void CJPropertyFile_ReadsTheRowsUnderNr_AndNoHeaderGivesNull()
        {
            // Only the rows between the "Nr:" header and the row whose first cell is empty may
            // appear in the result; the last row, with A missing, must not.
            string path = Sheet(
                new[] { "CJ records" },
                new[] { "~Nr:", "R0", "A", "B" },
                new[] { "=101", "100,05", "~0,0039", "=-5.8E-07" },
                new[] { "~102", "=99.98", "3.9e-3", "-0.0000006" },
                new[] { "=" },
                new string[] { null, "=1" });
            var list = ManagerExcelFile.LoadCJPropertyFile(path);
            Assert.Equal(new ushort[] { 101, 102 }, list.Select(p => p.SerialNumber));
            // Both "100,05" and "=100.05"-style forms, and strings such as "3.9e-3", must parse to
            // the same floats.
            Assert.Equal(new[] { 100.05f, 0.0039f, -5.8e-7f }, new[] { list[0].R0, list[0].A, list[0].B });
            Assert.Equal(new[] { 99.98f, 0.0039f, -6e-7f }, new[] { list[1].R0, list[1].A, list[1].B });

            // With no "Nr:" cell the loader gives null rather than an empty list.
            Assert.Null(ManagerExcelFile.LoadCJPropertyFile(Sheet(new[] { "Serial", "R0" }, new[] { "=101", "=100" })));
            // Here "Nr:" is a shared string, unlike the inline header above, and a serial that is
            // not a number must raise a FormatException or a subtype.
            Assert.ThrowsAny<FormatException>(() => ManagerExcelFile.LoadCJPropertyFile(Sheet(new[] { "Nr:" }, new[] { "CJ-7", "=1", "=1", "=1" })));
        }

        [Fact]
        public void SpecialSensorFile_ReadsEveryFieldOfTheRowsUnderManufacturer()
        {
            string path = Sheet(
                new[] { "Manufacturer", "Device", "Serial" },
                new[] { "Maker", "~SP-100", "=4321", "=2", "=420", "-200,5", "=25.5", "=1E-4", "=-2E-05", "3e-4", "=4E-05", "=-5E-06", "=6E-07" },
                new[] { "Other", null, "=7", "=1", "=660", "=0", "=100", "=0", "=0", "=0", "=0", "=0", "=0" },
                new[] { "=" });
            var list = ManagerExcelFile.LoadFileSSensorList(path);
            Assert.Equal(2, list.Count);
            var s = list[0];
            // Boxed values compare by exact type, so SerialNumber must be uint, TypeSPRT byte and
            // the rest float.
            Assert.Equal(new object[] { "Maker", "SP-100", 4321u, (byte)2, 420f, -200.5f, 25.5f, 1e-4f, -2e-5f, 3e-4f, 4e-5f, -5e-6f, 6e-7f },
                new object[] { s.Manufacturer, s.DeviceId, s.SerialNumber, s.TypeSPRT, s.LimitH, s.LimitL, s.R01, s.an, s.bn, s.ap, s.bp, s.cp, s.dp });
            Assert.Equal("Other", list[1].Manufacturer);
            // A missing Device cell yields null, not an empty string.
            Assert.Null(list[1].DeviceId);
            Assert.Equal(660f, list[1].LimitH);
        }
    }
}
