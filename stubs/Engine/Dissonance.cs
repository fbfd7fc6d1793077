// Stand-in for the Dissonance voice chat: the comms object keeps its microphone subscribers and
// acts as the microphone, handing them a WAV's samples in 20 ms frames from a background thread
// at real-time pace, as the voice chat's audio thread does.
using System;
using System.Collections.Generic;
using System.Threading;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        private readonly List<IMicrophoneSubscriber> subscribers = new List<IMicrophoneSubscriber>();

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener)
        {
            lock (subscribers) subscribers.Add(listener);
        }

        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener)
        {
            lock (subscribers) subscribers.Remove(listener);
        }

        /// <summary>Speaks a WAV file into the microphone.</summary>
        internal void Say(string wavPath)
        {
            var thread = new Thread(() =>
            {
                using (var reader = new WaveFileReader(wavPath))
                {
                    ISampleProvider samples = reader.ToSampleProvider();
                    var frame = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels / 50];
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    int read, sent = 0;
                    while ((read = samples.Read(frame, 0, frame.Length)) > 0)
                    {
                        IMicrophoneSubscriber[] current;
                        lock (subscribers) current = subscribers.ToArray();
                        foreach (IMicrophoneSubscriber s in current) s.ReceiveMicrophoneData(new ArraySegment<float>(frame, 0, read), reader.WaveFormat);
                        sent++;
                        // Paced against the clock so the frames keep real time.
                        int ahead = sent * 20 - (int)clock.ElapsedMilliseconds;
                        if (ahead > 0) Thread.Sleep(ahead);
                    }
                }
            }) { IsBackground = true };
            thread.Start();
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}
