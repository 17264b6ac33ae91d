// A stand-in for the irrKlang sound engine, which has no build for these machines, with only the
// members that AudioServ calls. It reads a WAV file's length with NAudio and runs a clock in place
// of a sound device: nothing is heard.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NAudio.Wave;

namespace IrrKlang {
	public class ISoundEngine {
		
		private Dictionary<string, ISoundSource> sources = new Dictionary<string, ISoundSource> ();
		
		public float SoundVolume { get; set; } = 1;
		
		public ISoundSource AddSoundSourceFromFile (string path) {
			try {
				using (WaveFileReader reader = new WaveFileReader (path)) {
					return sources [path] = new ISoundSource ((uint)reader.TotalTime.TotalMilliseconds);
				}
			} catch (Exception) { return null; }
		}
		
		public void RemoveSoundSource (string path) {
			sources.Remove (path);
		}
		
		public ISound Play2D (ISoundSource source, bool playLooped, bool startPaused, bool enableSoundEffects) {
			return new ISound (source.length, startPaused);
		}
	}
	
	public class ISoundSource {
		
		internal uint length;
		
		internal ISoundSource (uint length) {
			this.length = length;
		}
	}
	
	public class ISound {
		
		// The position runs on this clock from where it started or was last set.
		private Stopwatch clock = new Stopwatch ();
		private uint start;
		private bool stopped;
		
		public uint PlayLength { get; }
		
		internal ISound (uint length, bool paused) {
			PlayLength = length;
			Paused = paused;
		}
		
		public uint PlayPosition {
			get { return (uint)Math.Min (PlayLength, start + clock.ElapsedMilliseconds); }
			set {
				// A finished sound stays finished.
				if (Finished) return;
				start = value;
				if (clock.IsRunning) clock.Restart ();
				else clock.Reset ();
			}
		}
		
		public bool Paused {
			set {
				if (value) clock.Stop ();
				else clock.Start ();
			}
		}
		
		public bool Finished {
			get { return stopped || PlayPosition >= PlayLength; }
		}
		
		public void Stop () {
			stopped = true;
			clock.Stop ();
		}
	}
}
