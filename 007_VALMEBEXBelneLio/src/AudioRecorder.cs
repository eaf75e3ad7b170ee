/*
 * Audio media recorder base; its constructor passes the path straight to the generic base.
 */
using System;

namespace VALMEBEX.BelneLio
{
    public abstract class AudioRecorder : MediaRecorder<AudioBuffer, AudioFormat>
    {
        public AudioRecorder(String path) : base(path)
        {
        }
    }
}
