/*
 * Runs AudioServ as a child process, writes JSON lines to its input and checks the JSON lines it
 * answers. Run uses PING and PONG as a barrier, so each timed wait starts only after earlier lines
 * are answered. Track makes silent WAV files of an exact length, and Reply checks a reply's type
 * and a field's inclusive range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AudioServ {
	public class MainClassTests {
		
		// Starts AudioServ, writes the lines to it and returns its replies. A number waits until the
		// lines before it are answered, then sleeps that many ms.
		static List<JObject> Run (params string[] lines) {
			List<JObject> replies = new List<JObject> ();
			using (Process p = Process.Start (new ProcessStartInfo ("dotnet", "AudioServ.dll") { RedirectStandardInput = true, RedirectStandardOutput = true })) {
				foreach (string line in lines) {
					if (int.TryParse (line, out int ms)) {
						p.StandardInput.WriteLine ("{'type':'PING'}");
						// The PONG itself is not kept, so a wait adds no reply of its own; every
						// line read before it is kept in order.
						for (JObject m; (string)(m = JObject.Parse (p.StandardOutput.ReadLine ())) ["type"] != "PONG";) replies.Add (m);
						Thread.Sleep (ms);
					} else p.StandardInput.WriteLine (line);
				}
				p.StandardInput.Close ();
				// Closing input lets the server finish; RemoveEmptyEntries drops the empty piece
				// after the final newline.
				foreach (string line in p.StandardOutput.ReadToEnd ().Split ('\n', StringSplitOptions.RemoveEmptyEntries)) replies.Add (JObject.Parse (line));
				p.WaitForExit ();
				Assert.Equal (0, p.ExitCode);
			}
			return replies;
		}
		
		// Writes a silent WAV file of the given length and returns its PLAYTRACK message.
		static string Track (string name, int ms) {
			string path = Path.Combine (Path.GetTempPath (), name + ".wav");
			// At 8000 one-byte mono samples a second, 8 bytes last 1 ms, so 1000 ms takes 8000
			// zero bytes.
			using (WaveFileWriter writer = new WaveFileWriter (path, new WaveFormat (8000, 8, 1))) writer.Write (new byte [8 * ms], 0, 8 * ms);
			// Escaping keeps the space in names such as "first track" and any backslashes in the
			// path from breaking the single-quoted JSON.
			return "{'type':'PLAYTRACK','path':'" + Uri.EscapeDataString (path) + "'}";
		}
		
		static void Reply (JObject reply, string type, string field = null, uint min = 0, uint max = 0) {
			Assert.Equal (type, (string)reply ["type"]);
			if (field != null) Assert.InRange ((uint)reply [field], min, max);
		}
		
		[Fact]
		public void PingAnswersPong () {
			Assert.Equal ("PONG", (string)Assert.Single (Run ("{'type':'PING'}")) ["type"]);
		}
		
		[Fact]
		public void OtherLinesGetNoAnswerBeforeATrack () {
			Assert.Empty (Run ("not json", "{'type':'NOPE'}", "{'type':'SETVOLUME','volume':0.5}", "{'type':'PAUSETRACK'}",
				"{'type':'RESUMETRACK'}", "{'type':'GETPOSITION'}", "{'type':'SETPOSITION','position':0}"));
		}
		
		[Fact]
		public void PlayTrackPlaysRewindsAndSwitches () {
			string first = Track ("first track", 1000);
			// Neither the repeat of the same path nor the missing file may add a reply before the
			// position. A position below 300 after the 300 ms wait shows the repeat started from
			// the beginning.
			List<JObject> replies = Run (first, "300", first, "{'type':'PLAYTRACK','path':'none'}", "{'type':'GETPOSITION'}", Track ("second", 2000));
			Reply (replies [0], "TRACKPLAYING", "totaltime", 1000, 1000);
			Reply (replies [1], "TRACKPOSITION", "position", 0, 299);
			Reply (replies [2], "TRACKPLAYING", "totaltime", 2000, 2000);
		}
		
		[Fact]
		public void PauseHoldsAndResumeMovesOn () {
			List<JObject> replies = Run (Track ("pause", 5000), "{'type':'PAUSETRACK'}", "{'type':'GETPOSITION'}", "300",
				"{'type':'GETPOSITION'}", "{'type':'RESUMETRACK'}", "300", "{'type':'GETPOSITION'}");
			uint paused = (uint)replies [1] ["position"];
			Reply (replies [2], "TRACKPOSITION", "position", paused, paused);
			// The lower bound adds the 300 ms wait to the held position; the upper bound stays
			// below the 5000 ms length.
			Reply (replies [3], "TRACKPOSITION", "position", paused + 300, 4999);
		}
		
		[Fact]
		public void SetPositionSeeksIgnoresPastEndAndPlaysAgain () {
			List<JObject> replies = Run (Track ("seek", 1000), "{'type':'SETPOSITION','position':5000}", "{'type':'SETPOSITION','position':900}", "300",
				"{'type':'GETPOSITION'}", "{'type':'SETPOSITION','position':100}", "{'type':'GETPOSITION'}");
			Reply (replies [1], "TRACKPOSITION", "position", 0, 899);
			Reply (replies [2], "TRACKPOSITION", "position", 900, 1000);
			// Starting from 900, the 300 ms wait passes the 1000 ms end, so the finished message
			// comes before the later positions.
			Reply (replies [3], "TRACKFINISHED");
			Reply (replies [4], "TRACKPOSITION", "position", 100, 999);
			Reply (replies [5], "TRACKPOSITION", "position", 100, 999);
		}
	}
}
