using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace dmService.helper
{
    public static class ProcessHelper
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buf, int bufsiz);

        /// <summary>
        /// The executable file of a process, from /proc. For a program run by the mono runtime it is
        /// the first .exe on the command line, made absolute against the process's working folder.
        /// Null when unknown.
        /// </summary>
        public static string getFullNameByPid(uint pid)
        {
            try
            {
                string proc = "/proc/" + pid;
                string exe = ReadLink(proc + "/exe");
                if (string.IsNullOrEmpty(exe))
                    return null;
                string name = Path.GetFileName(exe);
                if (name != "mono" && !name.StartsWith("mono-", StringComparison.Ordinal))
                    return exe;

                string[] args = File.ReadAllText(proc + "/cmdline").Split('\0');
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        return Path.GetFullPath(Path.Combine(ReadLink(proc + "/cwd") ?? "/", args[i]));
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadLink(string path)
        {
            var buf = new byte[4096];
            int n = readlink(path, buf, buf.Length);
            return n > 0 ? Encoding.UTF8.GetString(buf, 0, n) : null;
        }
    }
}
