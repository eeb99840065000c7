/*
 * Resolves fixed locations under the application's base directory for helper executables, a
 * rollback copy and the log folder, and appends timestamped lines to a size-rotated log file.
 * Log.Write serializes writers on one lock, records the exception type name when a write fails,
 * and keeps the last twelve failure notes, which Summary returns under the same lock.
 */
using System;

internal static class Paths
{
    public static readonly string Root=System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    public static readonly string Project=Root;
    /// <summary>
    /// Host and Stream are properties, recomputed on each read, while the other paths are fixed
    /// when the type is initialized.
    /// </summary>
    public static string Host{get{return System.IO.Path.Combine(Root,"hook\\fh6-light-host.exe");}}
    public static readonly string Bridge=System.IO.Path.Combine(Root,"bridge\\INKBridge.exe");
    public static readonly string PowerShell=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe");
    public static readonly string Stable=System.IO.Path.Combine(Root,"rollback\\sunshine.exe");
    public static readonly string OldHost=System.IO.Path.Combine(Root,"legacy\\fh6-light-host.exe");
    public static string Stream{get{return System.IO.Path.Combine(Root,"stream\\sunshine.exe");}}
    public static readonly string Logs=System.IO.Path.Combine(Root,"logs");
}

internal static class Log
{
    private static readonly object Gate=new object();
    private static readonly System.Collections.Generic.Queue<string> recent=new System.Collections.Generic.Queue<string>();
    internal static string Failure{get;private set;}
    public static void Write(string text)
    {
        // The lock covers rotation as well as the append, so concurrent writers cannot race on the
        // file renames.
        lock(Gate)
        try
        {
            System.IO.Directory.CreateDirectory(Paths.Logs);
            string path=System.IO.Path.Combine(Paths.Logs,"assistant.log");
            // Past 2 MiB (2,097,152 bytes), the backups shift .3 to .4, .2 to .3 and .1 to .2,
            // deleting each target first, and then the live file becomes .1, so at most four old
            // files remain.
            if(System.IO.File.Exists(path)&&new System.IO.FileInfo(path).Length>2*1024*1024)
            {
                for(int i=3;i>=1;i--)
                {
                    string source=path+"."+i;
                    string target=path+"."+(i+1);
                    if(System.IO.File.Exists(target))System.IO.File.Delete(target);
                    if(System.IO.File.Exists(source))System.IO.File.Move(source,target);
                }
                System.IO.File.Move(path,path+".1");
            }
            System.IO.File.AppendAllText(path,DateTimeOffset.Now.ToString("o")+" "+text+Environment.NewLine,System.Text.Encoding.UTF8);
        }
        catch(Exception error)
        {
            // Exceptions are swallowed here, and only the type name is kept for Summary.
            Failure=error.GetType().Name;
            recent.Enqueue(DateTime.UtcNow.ToString("o")+" 日志未写入："+Failure);
            while(recent.Count>12)recent.Dequeue();
        }
    }
    internal static string Summary(){lock(Gate)return "日志写入："+(Failure??"正常")+Environment.NewLine+String.Join(Environment.NewLine,recent.ToArray());}
}
