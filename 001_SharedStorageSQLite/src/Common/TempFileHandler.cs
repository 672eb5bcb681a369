using System.IO;

namespace Oblatix.ManicTime.Common
{
    public class TempFileHandler
    {
        public string CreateTempFile()
        {
            return Path.GetTempFileName();
        }

        public void DeleteTempFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
