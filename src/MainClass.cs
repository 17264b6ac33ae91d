/*
 * Runs a line-based JSON command loop over stdin and stdout that controls playback of one audio
 * track through an IrrKlang engine. Main creates the engine before polling, since every handler
 * uses it. PollForMessages reads lines until input closes, and DispatchMessage routes each one by
 * its "type" field to a handler. The handlers share the static engine, current sound, source and
 * path, and write replies as single JSON lines to stdout.
 */
using System;
using IrrKlang;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AudioServ {
	class MainClass {
		
		private static ISoundEngine engine;
		private static ISound current_song;
		private static ISoundSource current_song_source;
		
		/// <summary>
		/// Serves both as the key for removing the old sound source and as the test for whether a
		/// play request repeats the current track.
		/// </summary>
		private static string current_song_path;
		
		public static void Main (string[] args) {
			
			//Start with an IrrKlang engine
			engine = new ISoundEngine ();
			
			//Immediately start polling for messages
			PollForMessages ();
		}
		
		public static void PollForMessages () {
			while (true) {
				// ReadLine returns null when stdin closes, which ends the program.
				string message = Console.ReadLine ();
				if (message == null) return;
				DispatchMessage (message);
			}
		}
		
		public static void DispatchMessage (string message) {
			// Malformed JSON and missing fields are swallowed. A mistyped field raises a different
			// exception, which is not caught here.
			try {
				JObject m = JObject.Parse (message);
				
				switch ((string)m ["type"]) {
				
				case ("PING"): {
						Console.WriteLine ("{ \"type\": \"PONG\"}");
					} break;
					
				case ("PLAYTRACK"): {
						
						string path = (string)m ["path"];
						// Paths arrive percent-encoded, so "%20" becomes a space before the file
						// is loaded.
						path = Uri.UnescapeDataString (path);
						PlayTrack (path);
					} break;
					
				case ("PAUSETRACK"): {
						PauseTrack ();
					} break;
					
				case ("RESUMETRACK"): {
						ResumeTrack ();
					} break;
					
				case ("SETVOLUME"): {
						float volume = (float)m["volume"];
						SetVolume (volume);
					} break;
					
				case ("GETPOSITION"): {
						ReportPosition ();
					} break;
					
				case ("SETPOSITION"): {
						
						uint position = (uint)m ["position"];
						SeekPosition (position);
					} break;
				}
			} catch (JsonException) {} catch (ArgumentException) {}
		}
		
		public static void PlayTrack (string path) {
			
			// A repeat request for the loaded path restarts it at position 0 instead of reloading
			// the file.
			if (current_song_path == path) {
				SeekPosition (0);
			} else {
				if (current_song_source != null) {
					current_song.Stop ();
					// The old source is removed by its path here, before the next line overwrites
					// that path.
					engine.RemoveSoundSource (current_song_path);
				}
				
				current_song_path = path;
				
				current_song_source = engine.AddSoundSourceFromFile (path);
				// A file that cannot be loaded plays nothing.
				if (current_song_source == null) { current_song = null; current_song_path = null; return; }
				current_song = engine.Play2D (current_song_source, false, false, false);
				
				Console.WriteLine ("{ \"type\":\"TRACKPLAYING\", \"totaltime\":" + current_song.PlayLength + "}");
			}
		}
		
		public static void PauseTrack () {
			if (current_song == null) return;
			current_song.Paused = true;
		}
		
		public static void ResumeTrack () {
			if (current_song == null) return;
			current_song.Paused = false;
		}
		
		public static void SetVolume (float volume_level) {
			engine.SoundVolume = volume_level;
		}
		
		public static void ReportPosition () {
			
			if (current_song == null) return;
			
			uint position = current_song.PlayPosition;
			
			// A finished sound reports TRACKFINISHED in place of a position.
			if (current_song.Finished) Console.WriteLine ("{ \"type\":\"TRACKFINISHED\"}");
			else Console.WriteLine ("{ \"type\":\"TRACKPOSITION\", \"position\":" + position + "}");
		}
		
		public static void SeekPosition (uint seek_position) {
			
			// A seek past PlayLength is ignored, but the current position is still reported below.
			if (current_song != null && current_song.PlayLength >= seek_position) { 
				current_song.PlayPosition = seek_position;
				
				// Once the sound has finished, a new sound is started from the same source,
				// replacing current_song, and the seek is applied to it.
				if (current_song.Finished) {
					current_song = engine.Play2D (current_song_source, false, false, false);
					current_song.PlayPosition = seek_position;
				}
			}
			
			if (current_song != null) Console.WriteLine ("{ \"type\":\"TRACKPOSITION\", \"position\":" + current_song.PlayPosition + "}");
		}
	}
}
