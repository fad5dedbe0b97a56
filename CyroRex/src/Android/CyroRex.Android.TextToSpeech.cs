/*
 * Queues text and speaks it one string at a time through Xamarin.Essentials, waiting for each one
 * to finish before taking the next. Say adds the text to the queue under a lock and starts SayNext
 * only when no speaking loop is running. SayNext dequeues one item, speaks it, and then calls
 * itself until the queue is empty.
 */
using Android.Speech.Tts;
using CyroRex.Interfaces;
using System;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.TextToSpeech))]
namespace CyroRex.Android
{
    public class TextToSpeech : ITextToSpeech
    {
        void ITextToSpeech.Speak(string text)
        {
            Say(text);
        }

        bool _speaking = false;
        System.Collections.Generic.Queue<string> _thingsToSay = new System.Collections.Generic.Queue<string>();
        object _speechLock = new object();

        void Say(string text)
        {
            lock (_speechLock)
            {
                _thingsToSay.Enqueue(text);
            }

            if (!_speaking)
            {
                SayNext();
            }
        }

        async System.Threading.Tasks.Task SayNext()
        {
            // Set before dequeuing so that Say calls made during speech only enqueue and do not
            // start a second loop.
            _speaking = true;

            string SayThis = null;
            lock (_speechLock)
            {
                if (_thingsToSay.Count > 0)
                {
                    SayThis = _thingsToSay.Dequeue();
                }
            }
            try
            {
                if (SayThis != null)
                {
                    await Xamarin.Essentials.TextToSpeech.SpeakAsync(SayThis);
                    await SayNext();
                }
            }
            finally
            {
                // Reset when any SayNext call ends, including when SpeakAsync throws, so the next
                // Say starts a new loop.
                _speaking = false;
            }
        }
    }
}
