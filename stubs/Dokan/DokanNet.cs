// Stand-in for the Dokan library and driver. DokanMain registers the mount point and plays the
// driver: it reads commands from standard input, naming paths with the drive letter (Z:\docs\a.txt),
// and makes the same calls, in the same order, as Windows would for that action. A leading @PID makes
// a command come from that process. It prints each result and each non-zero return code.
//   ls PATH | stat PATH | cat PATH | get PATH LOCAL | put LOCAL PATH | write PATH OFFSET TEXT
//   truncate PATH LENGTH | mkdir PATH | mv [-f] OLD NEW | rm PATH | rmdir PATH
//   attrib [+r|-r|+h|-h|+s|-s]... PATH | touch PATH [TIME] | df DRIVE
//   open N PATH r|w|rw|del SHARE(r,w,d letters or -) | close N | exit
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Dokan
{
    public class DokanNet
    {
        private static Dictionary<char, DokanOperations> drives = new Dictionary<char, DokanOperations>();
        private static Dictionary<char, ManualResetEvent> unmounted = new Dictionary<char, ManualResetEvent>();
        private static Dictionary<string, KeyValuePair<string, DokanFileInfo>> handles = new Dictionary<string, KeyValuePair<string, DokanFileInfo>>();
        private static Thread reader;

        /// <summary>
        /// Mounts the drive and returns when it is unmounted (the exit command or the end of input).
        /// </summary>
        public static int DokanMain(DokanOptions options, DokanOperations operations, string name)
        {
            char letter = char.ToUpper(options.MountPoint[0]);
            ManualResetEvent done = new ManualResetEvent(false);
            lock (drives)
            {
                drives[letter] = operations;
                unmounted[letter] = done;
                if (reader == null)
                {
                    reader = new Thread(ReadCommands);
                    reader.Name = "DokanCommandReader";
                    reader.Start(Console.In);
                }
            }
            Console.Out.WriteLine("mounted " + letter + ": " + name);
            done.WaitOne();
            return 0;
        }

        /// <summary>
        /// Nothing to reset: the stand-in has no request timeout.
        /// </summary>
        public static bool DokanResetTimeout(uint timeout, DokanFileInfo info)
        {
            return true;
        }

        private static void ReadCommands(object input)
        {
            TextReader commands = (TextReader)input;
            string line;
            while ((line = commands.ReadLine()) != null && line.Trim() != "exit")
            {
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("error " + e.Message);
                }
            }
            lock (drives)
            {
                foreach (char letter in drives.Keys)
                {
                    drives[letter].Unmount(new DokanFileInfo((uint)Process.GetCurrentProcess().Id));
                    unmounted[letter].Set();
                }
                drives.Clear();
                unmounted.Clear();
                reader = null;
            }
        }

        private static void Run(string line)
        {
            List<string> args = Split(line);
            if (args.Count == 0)
            {
                return;
            }
            uint pid = (uint)Process.GetCurrentProcess().Id;
            if (args[0].StartsWith("@"))
            {
                pid = uint.Parse(args[0].Substring(1));
                args.RemoveAt(0);
            }
            string command = args[0];
            args.RemoveAt(0);
            bool replace = args.Remove("-f");
            TextWriter output = Console.Out;
            string path = args.Count > 0 ? args[command == "attrib" ? args.Count - 1 : command == "open" || command == "put" ? 1 : 0] : "";
            DokanOperations ops = null;
            string name = null;
            if (command != "close")
            {
                ops = Drive(path, out name);
                if (ops == null)
                {
                    output.WriteLine("error no drive " + path);
                    return;
                }
            }
            DokanFileInfo info = new DokanFileInfo(pid);
            switch (command)
            {
                case "ls":
                    {
                        ArrayList files = new ArrayList();
                        if (Check("OpenDirectory", ops.OpenDirectory(name, info), output))
                        {
                            if (Check("FindFiles", ops.FindFiles(name, files, info), output))
                            {
                                foreach (FileInformation f in files)
                                {
                                    output.WriteLine(Format(f));
                                }
                            }
                            Close(ops, name, info, output);
                        }
                        break;
                    }
                case "stat":
                    if (Open(ops, name, 0, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, info, output))
                    {
                        FileInformation f = new FileInformation();
                        if (Check("GetFileInformation", ops.GetFileInformation(name, f, info), output))
                        {
                            output.WriteLine(Format(f) + "\t" + f.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        Close(ops, name, info, output);
                    }
                    break;
                case "cat":
                case "get":
                    if (Open(ops, name, FileAccessEx.GenericRead, FileShare.ReadWrite, FileMode.Open, FileOptions.None, info, output))
                    {
                        MemoryStream content = new MemoryStream();
                        byte[] buffer = new byte[65536];
                        uint read = 0;
                        while (Check("ReadFile", ops.ReadFile(name, buffer, ref read, content.Length, info), output) && read > 0)
                        {
                            content.Write(buffer, 0, (int)read);
                        }
                        if (command == "cat")
                        {
                            output.WriteLine(Encoding.UTF8.GetString(content.ToArray()));
                        }
                        else
                        {
                            File.WriteAllBytes(args[1], content.ToArray());
                            output.WriteLine(content.Length + " bytes");
                        }
                        Close(ops, name, info, output);
                    }
                    break;
                case "put":
                    if (Open(ops, name, FileAccessEx.GenericWrite, FileShare.None, FileMode.Create, FileOptions.None, info, output))
                    {
                        byte[] data = File.ReadAllBytes(args[0]);
                        bool ok = true;
                        for (int offset = 0; ok && offset < data.Length; offset += 65536)
                        {
                            byte[] buffer = new byte[Math.Min(65536, data.Length - offset)];
                            Array.Copy(data, offset, buffer, 0, buffer.Length);
                            uint written = 0;
                            ok = Check("WriteFile", ops.WriteFile(name, buffer, ref written, offset, info), output);
                        }
                        Check("FlushFileBuffers", ops.FlushFileBuffers(name, info), output);
                        if (Close(ops, name, info, output))
                        {
                            output.WriteLine(data.Length + " bytes");
                        }
                    }
                    break;
                case "write":
                    if (Open(ops, name, FileAccessEx.GenericWrite, FileShare.Read, FileMode.Open, FileOptions.None, info, output))
                    {
                        int skip = line.TrimStart().StartsWith("@") ? 4 : 3;
                        string text = line.TrimStart().Split(new char[] { ' ' }, skip + 1)[skip];
                        uint written = 0;
                        Check("WriteFile", ops.WriteFile(name, Encoding.UTF8.GetBytes(text), ref written, long.Parse(args[1]), info), output);
                        Close(ops, name, info, output);
                    }
                    break;
                case "truncate":
                    if (Open(ops, name, FileAccessEx.GenericWrite, FileShare.Read, FileMode.Open, FileOptions.None, info, output))
                    {
                        Check("SetEndOfFile", ops.SetEndOfFile(name, long.Parse(args[1]), info), output);
                        Close(ops, name, info, output);
                    }
                    break;
                case "mkdir":
                    if (Check("CreateDirectory", ops.CreateDirectory(name, info), output))
                    {
                        Close(ops, name, info, output);
                    }
                    break;
                case "mv":
                    if (Open(ops, name, 0, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, info, output))
                    {
                        string newName;
                        Drive(args[1], out newName);
                        if (Check("MoveFile", ops.MoveFile(name, newName, replace, info), output))
                        {
                            name = newName;
                        }
                        Close(ops, name, info, output);
                    }
                    break;
                case "rm":
                    if (Open(ops, name, 0, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, info, output))
                    {
                        info.DeleteOnClose = Check("DeleteFile", ops.DeleteFile(name, info), output);
                        Close(ops, name, info, output);
                    }
                    break;
                case "rmdir":
                    if (Check("OpenDirectory", ops.OpenDirectory(name, info), output))
                    {
                        info.DeleteOnClose = Check("DeleteDirectory", ops.DeleteDirectory(name, info), output);
                        Close(ops, name, info, output);
                    }
                    break;
                case "attrib":
                    if (Open(ops, name, 0, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, info, output))
                    {
                        FileInformation f = new FileInformation();
                        if (Check("GetFileInformation", ops.GetFileInformation(name, f, info), output))
                        {
                            FileAttributes attr = f.Attributes & ~(FileAttributes.Directory | FileAttributes.Normal);
                            foreach (string change in args.GetRange(0, args.Count - 1))
                            {
                                FileAttributes a = change[1] == 'r' ? FileAttributes.ReadOnly : change[1] == 'h' ? FileAttributes.Hidden : FileAttributes.System;
                                attr = change[0] == '+' ? attr | a : attr & ~a;
                            }
                            Check("SetFileAttributes", ops.SetFileAttributes(name, attr == 0 ? FileAttributes.Normal : attr, info), output);
                        }
                        Close(ops, name, info, output);
                    }
                    break;
                case "touch":
                    if (Open(ops, name, 0, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, info, output))
                    {
                        DateTime time = args.Count > 1 ? DateTime.Parse(args[1], CultureInfo.InvariantCulture) : DateTime.Now;
                        Check("SetFileTime", ops.SetFileTime(name, DateTime.MinValue, time, time, info), output);
                        Close(ops, name, info, output);
                    }
                    break;
                case "df":
                    {
                        ulong free = 0, total = 0, totalFree = 0;
                        if (Check("GetDiskFreeSpace", ops.GetDiskFreeSpace(ref free, ref total, ref totalFree, info), output))
                        {
                            output.WriteLine("free " + free + " total " + total);
                        }
                        break;
                    }
                case "open":
                    {
                        string mode = args[2];
                        FileAccessEx access = mode == "r" ? FileAccessEx.GenericRead : mode == "w" ? FileAccessEx.GenericWrite : mode == "rw" ? FileAccessEx.GenericReadWrite : 0;
                        FileShare share = FileShare.None;
                        share |= args[3].Contains("r") ? FileShare.Read : 0;
                        share |= args[3].Contains("w") ? FileShare.Write : 0;
                        share |= args[3].Contains("d") ? FileShare.Delete : 0;
                        if (Open(ops, name, access, share, mode == "w" || mode == "rw" ? FileMode.OpenOrCreate : FileMode.Open, mode == "del" ? FileOptions.DeleteOnClose : FileOptions.None, info, output))
                        {
                            lock (handles)
                            {
                                handles[args[0]] = new KeyValuePair<string, DokanFileInfo>(path, info);
                            }
                            output.WriteLine("opened " + args[0]);
                        }
                        break;
                    }
                case "close":
                    {
                        KeyValuePair<string, DokanFileInfo> handle;
                        lock (handles)
                        {
                            handle = handles[args[0]];
                            handles.Remove(args[0]);
                        }
                        ops = Drive(handle.Key, out name);
                        Close(ops, name, handle.Value, output);
                        output.WriteLine("closed " + args[0]);
                        break;
                    }
                default:
                    output.WriteLine("error unknown command " + command);
                    break;
            }
        }

        /// <summary>
        /// Splits on spaces; double quotes keep a path with spaces together.
        /// </summary>
        private static List<string> Split(string line)
        {
            List<string> args = new List<string>();
            StringBuilder current = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    current = current ?? new StringBuilder();
                }
                else if (c == ' ' && !quoted)
                {
                    if (current != null)
                    {
                        args.Add(current.ToString());
                        current = null;
                    }
                }
                else
                {
                    current = (current ?? new StringBuilder()).Append(c);
                }
            }
            if (current != null)
            {
                args.Add(current.ToString());
            }
            return args;
        }

        /// <summary>
        /// "Z:\docs\a.txt" gives drive Z and the name "\docs\a.txt"; "Z:" gives "\".
        /// </summary>
        private static DokanOperations Drive(string path, out string name)
        {
            name = path.Length > 2 ? path.Substring(2) : "\\";
            if (name.Length == 0 || name[0] != '\\')
            {
                name = "\\" + name;
            }
            if (name.Length > 1 && name.EndsWith("\\"))
            {
                name = name.Substring(0, name.Length - 1);
            }
            DokanOperations ops;
            lock (drives)
            {
                return path.Length > 1 && path[1] == ':' && drives.TryGetValue(char.ToUpper(path[0]), out ops) ? ops : null;
            }
        }

        private static bool Open(DokanOperations ops, string name, FileAccessEx access, FileShare share, FileMode mode, FileOptions options, DokanFileInfo info, TextWriter output)
        {
            return Check("CreateFile", ops.CreateFile(name, access, share, mode, options, info), output);
        }

        private static bool Close(DokanOperations ops, string name, DokanFileInfo info, TextWriter output)
        {
            bool ok = Check("Cleanup", ops.Cleanup(name, info), output);
            return Check("CloseFile", ops.CloseFile(name, info), output) && ok;
        }

        private static bool Check(string call, int result, TextWriter output)
        {
            if (result != 0)
            {
                output.WriteLine("error " + call + " " + result);
            }
            return result == 0;
        }

        private static string Format(FileInformation f)
        {
            return f.FileName + "\t" + f.Length + "\t" + f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + f.Attributes;
        }
    }
}
