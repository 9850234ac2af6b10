/*
 * Helpers for reading Excel sheets row by row through ExcelDataReader. ExcelReader picks the
 * binary or OpenXML reader by file extension. The other helpers advance that reader: they skip
 * rows, find a row, read a header row or feed rows to callbacks. HeaderIndex and ReadString work
 * as a pair: the index found in the header row is later used to read the same column from data
 * rows, and -1 makes an unused column read as empty.
 */
namespace TLibs
{
    public static class TExcel
    {
        public static ExcelDataReader.IExcelDataReader ExcelReader(System.IO.FileStream stream, string fileName)
        {
            // Only ".xls" in any case gets the binary reader; every other extension, including
            // ".xlsx" or ".csv", goes to the OpenXML reader.
            if (System.IO.Path.GetExtension(fileName).ToLower() == ".xls")
                return ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(stream);
            else
                return ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(stream);
        }

        public static bool ExcelSkip(ExcelDataReader.IExcelDataReader reader, int skip = 0)
        {
            // Returns false as soon as the sheet ends before skip rows are read; a skip of 0 or
            // less returns true without reading.
            while (skip-- > 0) { if (!reader.Read()) return false; }
            return true;
        }

        public static bool ExcelFind(ExcelDataReader.IExcelDataReader reader, int col, System.Func<object, bool> func)
        {
            while (reader.Read())
            {
                // On true the reader stays on the matching row, so the caller can read that row
                // next without calling Read again.
                if (func(reader[col]))
                    return true;
            }
            return false;
        }

        public static string GetHeaders(ExcelDataReader.IExcelDataReader reader)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var o = reader[i];
                if (o != null)
                {
                    var s = o.ToString().Trim();
                    if (s.Length > 0)
                    {
                        b.Append(',');
                        b.Append(s);
                    }
                }
            }
            // Each kept cell is preceded by a comma and the first comma is dropped: cells "A",
            // null, " B " give "A,B".
            return b.Length > 0 ? b.ToString(1, b.Length - 1) : string.Empty;
        }

        public static string GetHeaders(string fileName)
        {
            using (System.IO.FileStream s = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (var r = ExcelReader(s, fileName))
                {
                    if (r.Read())
                        return GetHeaders(r);
                }
            }
            return string.Empty;
        }

        public static int HeaderIndex(this ExcelDataReader.IExcelDataReader reader, string header, int fromIndex = 0)
        {
            // An empty header marks an optional column and yields -1; a non-empty header that is
            // missing throws an exception with the header in its message.
            if (header.Length > 0)
            {
                for (int i = fromIndex; i < reader.FieldCount; i++)
                {
                    var o = reader[i];
                    if (o != null && o.ToString().Trim() == header)
                        return i;
                }
            }
            else
                return -1;
            throw new System.Exception("[" + header + "]를 찾을 수 없습니다.");
        }

        public static string ReadString(this ExcelDataReader.IExcelDataReader reader, int index)
        {
            if (index != -1)
            {
                var o = reader[index];
                if (o != null)
                    return o.ToString().Trim();
            }
            return string.Empty;
        }

        public static void ReadAll(string fileName, System.Action<ExcelDataReader.IExcelDataReader> funcHeader, System.Action<ExcelDataReader.IExcelDataReader> funcRow)
        {
            using (System.IO.FileStream s = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (var reader = ExcelReader(s, fileName))
                {
                    if (!reader.Read())
                        throw new System.Exception("EXCEL 파일에 데이터가 없습니다: " + fileName);
                    // The first row is taken as the header row; the rows after it go to funcRow
                    // one by one.
                    funcHeader(reader);
                    while (reader.Read())
                        funcRow(reader);
                }
            }
        }

        public static void ExcelProcess(ExcelDataReader.IExcelDataReader reader
            , System.Action<ExcelDataReader.IExcelDataReader> process
            , System.Func<ExcelDataReader.IExcelDataReader, bool> cond
            , int skip = 0, int count = int.MaxValue)
        {
            while (skip-- > 0)
            {
                if (!reader.Read()) return;
            }

            while (reader.Read())
            {
                if (cond(reader))
                {
                    // count limits only rows that pass cond: with count 2, the first two matches
                    // are processed and the third match ends the loop.
                    if (count-- > 0)
                        process(reader);
                    else break;
                }
            }
        }

        public static System.Collections.Generic.List<T> ExcelRead<T>(ExcelDataReader.IExcelDataReader reader
            , System.Func<ExcelDataReader.IExcelDataReader, T> rec
            , System.Func<ExcelDataReader.IExcelDataReader, bool> cond
            , int skip = 0, int count = int.MaxValue)
        {
            var list = new System.Collections.Generic.List<T>();
            while (skip-- > 0)
            {
                // A sheet shorter than skip returns an empty list.
                if (!reader.Read()) return list;
            }

            while (reader.Read())
            {
                if (cond(reader))
                {
                    if (count-- <= 0) break;
                    list.Add(rec(reader));
                }
            }
            return list;
        }
    }
}
