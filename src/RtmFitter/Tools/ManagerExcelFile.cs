/*
 * Reads two kinds of tables from the first worksheet of an existing .xlsx file and writes captured
 * readings to a new .xlsx file, all through the Open XML SDK. Both loaders scan column A from row
 * 1 for a fixed header word, then read one object per following row until column A is empty. Every
 * cell text passes through GetCellValue, which turns shared-string indexes and booleans into text.
 * SaveCapture builds a one-sheet workbook with a time column and one column per selected channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.ObjectModel;
using System.IO;

namespace RtmFitter.Tools
{
    public class ManagerExcelFile
    {
        /// <summary>
        /// Sheet name given to workbooks made by SaveCapture; the loaders ignore sheet names and
        /// always take the first sheet in the workbook.
        /// </summary>
        const string HojaName = "Hoja1";
        /// <summary>
        /// Returns null when "Nr:" is not found in A1..A100, and an empty list when the header is
        /// found but the next A cell is empty. Each data row is A=serial number, B=R0, C=A, D=B. A
        /// bad or missing number throws out of the method, so no partial list is returned.
        /// </summary>
        public static System.Collections.Generic.IList<CJProperty> LoadCJPropertyFile(string excelFilename)
        {
            List<CJProperty> lst = null;
            using (SpreadsheetDocument document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(excelFilename, false))
            {
                bool headerFound = false;
                WorkbookPart workbookpart = document.WorkbookPart;
                // The workbook is assumed to hold at least one sheet; theSheet.Id is read without
                // a check.
                Sheet theSheet = workbookpart.Workbook.Descendants<Sheet>().FirstOrDefault();
                WorksheetPart worksheetPart = (WorksheetPart)workbookpart.GetPartById(theSheet.Id);

                int count = 0;
                Cell c = null;
                // Header search: count runs 1..100, so for a header in A5 the loop stops with
                // count=5. The data loop below starts by incrementing, so it reads row 6 first.
                do
                {
                    count++;
                    string cellRef = "A" + count.ToString();
                    // Each lookup walks every cell of the worksheet to match the reference, so the
                    // cost grows with both the row count and the sheet size.
                    c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                    string v = GetCellValue(workbookpart, c);
                    // The match is exact and case-sensitive after trimming spaces, so " Nr: "
                    // matches but "nr:" or "Nr" do not.
                    if ((v ?? "").Trim() == "Nr:")
                    {
                        headerFound = true;
                        break;
                    }

                } while (count < 100);

                if (headerFound)
                {
                    lst = new List<CJProperty>();
                    while (true)
                    {
                        count++;
                        string cellRef = "A" + count.ToString();
                        c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                        string v = GetCellValue(workbookpart, c);
                        // The table ends at the first row whose A cell is absent from the sheet or
                        // holds no text.
                        if (!string.IsNullOrEmpty(v))
                        {
                            CJProperty p = new CJProperty();
                            // Parsed with the current culture and no comma handling. A value above
                            // 65535, a negative value or a decimal value throws.
                            p.SerialNumber = ushort.Parse( v);
                            cellRef = "B" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            // Accepts either decimal separator: "3,5" becomes "3.5" and parses as
                            // 3.5 under the invariant culture. An absent cell leaves v null, and
                            // float.Parse then throws.
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.R0 = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "C" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.A = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "D" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.B = float.Parse(v, CultureInfo.InvariantCulture);
                            lst.Add(p);
                        }
                        else
                            break;
                    }
                }
            }
            // Null means the header was not found, not that the file was empty; callers must tell
            // these two cases apart.
            return lst;
        }

        /// <summary>
        /// Same scan as LoadCJPropertyFile, but the header is "Manufacturer" and each row fills
        /// thirteen columns, A through M. A and B are kept as text. C is an unsigned integer and D
        /// a byte. E..M are floats that accept a comma or a dot as decimal separator. It returns
        /// null without the header, and any bad or missing numeric cell throws.
        /// </summary>
        public static System.Collections.Generic.IList<RtmFitter.CalnoFen.CalnoFenSpecialSensorConfig> LoadFileSSensorList(string excelFilename)
        {
            List<RtmFitter.CalnoFen.CalnoFenSpecialSensorConfig> lst = null;
            using (SpreadsheetDocument document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(excelFilename, false))
            {
                bool headerFound = false;
                WorkbookPart workbookpart = document.WorkbookPart;
                Sheet theSheet = workbookpart.Workbook.Descendants<Sheet>().FirstOrDefault();
                WorksheetPart worksheetPart = (WorksheetPart)workbookpart.GetPartById(theSheet.Id);

                int count = 0;
                Cell c = null;
                do
                {
                    count++;
                    string cellRef = "A" + count.ToString();
                    c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                    string v = GetCellValue(workbookpart, c);
                    // Exact, case-sensitive match on the trimmed text of column A, searched only
                    // in rows 1..100.
                    if ((v ?? "").Trim() == "Manufacturer")
                    {
                        headerFound = true;
                        break;
                    }

                } while (count < 100);

                if (headerFound)
                {
                    lst = new List<RtmFitter.CalnoFen.CalnoFenSpecialSensorConfig>();
                    while (true)
                    {
                        count++;
                        string cellRef = "A" + count.ToString();
                        c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                        string v = GetCellValue(workbookpart, c);
                        // A row counts as data only while its A cell holds text. The first absent
                        // or empty A cell ends the table.
                        if (!string.IsNullOrEmpty(v))
                        {
                            RtmFitter.CalnoFen.CalnoFenSpecialSensorConfig p = new CalnoFen.CalnoFenSpecialSensorConfig();
                            // Column A is copied as read, without trimming; it already holds text
                            // here because the row test above passed.
                            p.Manufacturer =v;
                            cellRef = "B" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            // DeviceId may be null when column B is absent, since no parse step
                            // rejects it.
                            p.DeviceId = v;
                            cellRef = "C" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            // Integer parse under the invariant culture, so thousands separators
                            // or decimal points in C throw.
                            p.SerialNumber = uint.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "D" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            // D must be an integer from 0 to 255, or byte.Parse throws.
                            p.TypeSPRT = byte.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "E" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            // Column E onward: each float is read the same way. A comma is changed
                            // to a dot first, so "0,0039" and "0.0039" give the same value.
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.LimitH = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "F" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.LimitL = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "G" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.R01 = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "H" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.an = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "I" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.bn = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "J" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.ap = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "K" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.bp = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "L" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.cp = float.Parse(v, CultureInfo.InvariantCulture);
                            cellRef = "M" + count.ToString();
                            c = worksheetPart.Worksheet.Descendants<Cell>().Where(d => d.CellReference == cellRef).FirstOrDefault();
                            v = GetCellValue(workbookpart, c);
                            if ((v ?? "").IndexOf(',') != -1) v = v.Replace(',', '.');
                            p.dp = float.Parse(v, CultureInfo.InvariantCulture);
                            lst.Add(p);
                        }
                        else
                            break;
                    }
                }
            }
            return lst;
        }

        /// <summary>
        /// Get cell value
        /// </summary>
        /// <param name="wbPart"></param>
        /// <param name="theCell"></param>
        /// <returns></returns>
        static string GetCellValue(WorkbookPart wbPart, Cell theCell)
        {
            string value = null;

            // If the cell represents an integer number, you're done. 
            // For dates, this code returns the serialized value that 
            // represents the date. The code handles strings and booleans
            // individually. For shared strings, the code looks up the corresponding
            // value in the shared string table. For booleans, the code converts 
            // the value into the words TRUE or FALSE.
            if (theCell != null)
            {
                // InnerText of a value cell is its raw stored value. For a formula cell it also
                // holds the formula text joined to the cached result.
                value = theCell.InnerText;
                if (theCell.DataType != null)
                {
                    switch (theCell.DataType.Value)
                    {
                        case CellValues.SharedString:
                            // For shared strings, look up the value in the shared strings table.
                            var stringTable =
                                wbPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                            // If the shared string table is missing, something 
                            // is wrong. Just return the index that you found in the cell.
                            // Otherwise, look up the correct text in the table.
                            if (stringTable != null)
                            {
                                // The cell holds a zero-based index into the table. "2" selects
                                // the third shared item, and its InnerText joins all runs of rich
                                // text into one string. An index past the end throws.
                                value = stringTable.SharedStringTable.ElementAt(int.Parse(value)).InnerText;
                            }
                            break;
                        case CellValues.Boolean:
                            // Stored booleans are "0" or "1"; anything other than "0" is reported
                            // as "TRUE".
                            switch (value)
                            {
                                case "0":
                                    value = "FALSE";
                                    break;
                                default:
                                    value = "TRUE";
                                    break;
                            }
                            break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Guardar capturas en Excel
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="Datos"></param>
        public static void SaveCapture(string FileName, ObservableCollection<Lecturas> Datos, ObservableCollection<TestChannel> Channels)
        {
            using (SpreadsheetDocument spreadsheet = SpreadsheetDocument.Create(FileName, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookpart = spreadsheet.AddWorkbookPart();
                workbookpart.Workbook = new Workbook();

                WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
                SheetData sheetData = new SheetData();
                worksheetPart.Worksheet = new Worksheet(sheetData);
                WorkbookStylesPart stylesPart = spreadsheet.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                // The fonts, fills, borders and style-format lists each hold one default entry,
                // since CellFormat entries point to index 0 of each by default. CellFormats entry
                // 0 is the default style; entry 1 applies the built-in time format 21 (h:mm:ss)
                // and is used by the time cells through StyleIndex 1.
                stylesPart.Stylesheet = new Stylesheet()
                {
                    Fonts = new Fonts(
                       new Font()),
                    Fills = new Fills(
                       new Fill()),
                    Borders = new Borders(
                       new Border()),
                    CellStyleFormats = new CellStyleFormats(
                       new CellFormat()),
                    CellFormats = new CellFormats(
                       new CellFormat(),
                       new CellFormat() { NumberFormatId = 21, ApplyNumberFormat = true })
                };

                // Add Sheets to the Workbook.
                Sheets sheets =  spreadsheet.WorkbookPart.Workbook.AppendChild(new Sheets());
                // Append a new worksheet and associate it with the workbook.
                Sheet sheet = new Sheet()
                {
                    Id = spreadsheet.WorkbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = HojaName
                };
                // The sheet must be registered with the relationship id of worksheetPart, or the
                // worksheet would not be linked to the workbook.
                sheets.Append(sheet);
                workbookpart.Workbook.Save();
                Row rw = new Row();
                rw.RowIndex = 1;
                Cell cell = new Cell();
                cell.CellReference ="A1";
                cell.CellValue = new CellValue("Time");
                cell.DataType = new EnumValue<CellValues>(CellValues.String);
                rw.AppendChild(cell);
                // Columns are letters made by incrementing a char, so the first selected channel
                // goes to B, the next to C, and so on.
                char colRef = 'B';
                int number = 0;
                // number counts every channel, including null or unselected ones, so it stays
                // equal to the channel's position. With channels [selected, unselected, selected],
                // B gets GetChannelName(0) and C gets GetChannelName(2).
                foreach (TestChannel ch in Channels)
                {
                    if (ch != null && ch.IsSelected)
                    {
                        cell = new Cell();
                        cell.CellReference = colRef.ToString() + "1";
                        colRef++;
                        cell.DataType = new EnumValue<CellValues>(CellValues.String);                        
                        cell.CellValue = new CellValue(TestChannel.GetChannelName(number));
                        rw.AppendChild(cell);
                    }
                    number++;
                }
                sheetData.AppendChild(rw);
                // Data rows start at 2 because row 1 is the header; RowIndex and the cell
                // references must agree.
                uint rowCount = 2;
                foreach (Lecturas lec in Datos)
                {
                    Row rw2 = new Row();
                    rw2.RowIndex = rowCount;
                    cell = new Cell();
                    cell.CellReference = "A" + rowCount.ToString() ;
                    cell.DataType = new EnumValue<CellValues>(CellValues.Date);
                    // ToOADate gives days since 30 Dec 1899 as a double, for example 6:00 on that
                    // day is 0.25. Invariant formatting keeps the dot that cell values in the file
                    // require.
                    string valuesDate = lec.Hora.ToOADate().ToString(CultureInfo.InvariantCulture);
                    // The value is stored as a plain number; StyleIndex 1 is what makes
                    // spreadsheet programs show it as a time.
                    cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                    cell.CellValue = new CellValue(valuesDate);
                    cell.StyleIndex = 1;
                    rw2.AppendChild(cell);                  
                    // Column letter and channel index restart for each row, so row values line up
                    // under the header built with the same selection rules.
                    colRef = 'B';
                    number = 0;
                    foreach (TestChannel ch in Channels)
                    {
                        if (ch != null && ch.IsSelected)
                        {
                            cell = new Cell();
                            cell.CellReference = colRef.ToString() + rowCount.ToString();
                            colRef++;
                            cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                            // A missing reading leaves the cell with no value, so the spreadsheet
                            // shows a blank rather than zero.
                            if (lec.Lectura[number].HasValue)
                                cell.CellValue = new CellValue(lec.Lectura[number].Value.ToString(CultureInfo.InvariantCulture));
                            rw2.AppendChild(cell);
                        }
                        number++;
                    }
                    sheetData.AppendChild(rw2);
                    rowCount++;
                }
                // Saves the workbook once more after all rows are appended; the earlier save ran
                // before any row data existed.
                workbookpart.Workbook.Save();
            }
        }
    }
}
