/*
 * Each call returns a new empty folder under the temp ink-tests directory, named by a GUID;
 * nothing deletes it.
 */
using System;
using System.IO;

internal static class TestFolder
{
    internal static string Create()
    {
        string path = Path.Combine(Path.GetTempPath(), "ink-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
