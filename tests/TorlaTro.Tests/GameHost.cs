using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using SHVDN;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaTro.Tests
{
    // A game folder started by the stand-in host: its scripts run with the folder as the
    // working directory, as in the game, and are ticked by the test.
    internal sealed class GameHost : IDisposable
    {
        private readonly ScriptDomain _domain;
        /// <summary>
        /// Captured at construction so Dispose can give the test runner its directory back.
        /// </summary>
        private readonly string _oldDirectory = Directory.GetCurrentDirectory();

        public GameHost(int port = 0)
        {
            // A fresh GUID-named folder per host keeps files from one test out of the next.
            Folder = Path.Combine(Path.GetTempPath(), "torlatro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "scripts"));
            // With port 0 no TorlaTro.ini is written. Tests that never call Send use it that way.
            if (port != 0) File.WriteAllText(Path.Combine(Folder, "scripts", "TorlaTro.ini"), "[Bridge]\nPort=" + port + "\n");
            // Set before the domain is made, so relative paths such as scripts\TorlaTro.log
            // resolve inside this folder.
            Directory.SetCurrentDirectory(Folder);
            // GameWorld is static, so it is reset to keep one test's entities and player state out
            // of the next.
            GameWorld.Reset();
            _domain = new ScriptDomain(Folder);
        }

        public string Folder { get; }

        public T Start<T>() where T : GTA.Script
        {
            return (T)_domain.Instantiate(typeof(T), Path.Combine(Folder, "scripts", "TorlaTro.dll"));
        }

        public void Tick()
        {
            // The frame is advanced before the scripts run, so each tick sees a new frame.
            GameWorld.NewFrame();
            _domain.DoTick();
        }

        // Sends one line to the bridge on the port and ticks the scripts until it answers.
        public Dictionary<string, object> Send(int port, string line)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                stream.Write(bytes, 0, bytes.Length);
                var answer = new MemoryStream();
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < deadline)
                {
                    // The reply is produced while scripts tick, so each poll ticks once before
                    // reading.
                    Tick();
                    while (stream.DataAvailable) answer.WriteByte((byte)stream.ReadByte());
                    // The whole buffer is decoded each time, so a UTF-8 character split across
                    // reads is still decoded correctly once complete.
                    string text = Encoding.UTF8.GetString(answer.ToArray());
                    // A trailing newline marks a complete answer. Anything shorter keeps
                    // accumulating until the 10-second deadline.
                    if (text.EndsWith("\n"))
                        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
                    Thread.Sleep(5);
                }
                throw new TimeoutException("no answer to " + line);
            }
        }

        public void Dispose()
        {
            // Scripts stop before their folder is deleted. A file still held open makes Delete
            // throw IOException, which is ignored.
            _domain.Abort();
            Directory.SetCurrentDirectory(_oldDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
