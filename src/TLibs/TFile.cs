using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using MySqlConnector;

namespace TLibs
{
    public static class TFile
    {
        static readonly object logLock = new object();

        public class UploadFileRec
        {
            public uint ImageId;
            public int Width, Height;
        }

        /// <summary>
        /// Appends a timestamped line to TApp.LogFile; does nothing until TApp.AppDir is set.
        /// </summary>
        public static void WriteLog(string text)
        {
            if (TApp.AppDir.Length == 0)
                return;
            lock (logLock)
                File.AppendAllText(TApp.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        }

        public static string LocalAppDataDir()
        {
            return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), TApp.Name)).FullName;
        }

        /// <summary>
        /// Stores the file in the form's Database.ImageTable (filename, data, width, height) and
        /// gives the new row's id and the image size.
        /// </summary>
        public static UploadFileRec UploadFile(TConnection conn, string filePath, NameValueCollection pars)
        {
            var data = File.ReadAllBytes(filePath);
            var size = ImageSize(data);
            conn.ExecNonQuery($"INSERT INTO {TableName(pars.Get("Database"), pars.Get("ImageTable"))} (filename, data, width, height) VALUES (@filename, @data, @width, @height)",
                out long id, out _,
                TConnection.Parameter("@filename", MySqlDbType.VarChar, pars.Get("FileName") ?? string.Empty),
                TConnection.Parameter("@data", MySqlDbType.LongBlob, data),
                TConnection.Parameter("@width", MySqlDbType.Int32, size.Width),
                TConnection.Parameter("@height", MySqlDbType.Int32, size.Height));
            return new UploadFileRec { ImageId = (uint)id, Width = size.Width, Height = size.Height };
        }

        /// <summary>
        /// Writes row imageId's data to AppDir/saveFolder/(fileName, or the row's filename) and
        /// gives that path; "" when there is no such row.
        /// </summary>
        public static string RetrieveFile(TConnection conn, string saveFolder, string database, string imageTable, uint imageId, string fileName)
        {
            using (new PooledReader(conn, out MySqlDataReader reader, $"SELECT filename, data FROM {TableName(database, imageTable)} WHERE id=@id",
                TConnection.Parameter("@id", MySqlDbType.UInt32, imageId)))
            {
                if (!reader.Read() || reader.IsDBNull(1))
                    return string.Empty;
                var dir = Directory.CreateDirectory(Path.Combine(TApp.AppDir, saveFolder ?? string.Empty)).FullName;
                var path = Path.Combine(dir, Path.GetFileName(string.IsNullOrEmpty(fileName) ? reader.GetString(0) : fileName));
                File.WriteAllBytes(path, (byte[])reader[1]);
                return path;
            }
        }

        /// <summary>
        /// Width and height of image data; 0, 0 for data that is not an image.
        /// </summary>
        public static Size ImageSize(byte[] data)
        {
            try
            {
                using (var stream = new MemoryStream(data))
                using (var image = Image.FromStream(stream, false, false))
                    return image.Size;
            }
            catch (ArgumentException)
            {
                return Size.Empty;
            }
        }

        static string TableName(string database, string table)
        {
            return string.IsNullOrEmpty(database) ? table : database + "." + table;
        }
    }
}
