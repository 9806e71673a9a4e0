// The library's one short example: a whole-cache sync pass, then a fetch of each path given.
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Social.Services.Files.ServiceContracts;
using DataStorageDataSync;

Trace.Listeners.Add(new ConsoleTraceListener());
ServerSync.SyncToServer();
foreach (string path in args)
{
    FileDownloadMessageStream file = FileSync.GetFile(path);
    using (Stream stream = file.Stream)
    {
        long length = 0;
        byte[] buffer = new byte[16384];
        for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
        {
            length += read;
        }
        Console.WriteLine(path + ": " + length + " bytes");
    }
}
