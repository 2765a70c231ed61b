/*
 * Base for pipelines that take samples from one AudioCapture, run them through an ordered chain of
 * effects and pass the result to every registered renderer. SetAudioCapture moves the
 * FormatChanged and SamplesArrived subscriptions from the old capture to the new one. Each format
 * change pushes the capture's format to all effects and renderers. Each sample batch flows through
 * the effects, each receiving the buffer, offset and count the previous one returned. renderLock
 * guards both lists, so processing, format updates, registration and effect replacement never
 * interleave.
 */
using RalriBex.Recast.Wpf.Effects;
using RalriBex.Recast.Wpf.Models;
using System;
using System.Collections.Generic;

namespace RalriBex.Recast.Wpf.Services
{
    public abstract class AudioService : IDisposable
    {
        private readonly List<IAudioRenderer> renderers;
        private readonly List<IAudioEffect> effects;
        private readonly EffectsService effectsService;
        /// <summary>
        /// The capture currently feeding the pipeline, or null when none is set.
        /// </summary>
        private AudioCapture capture;
        private readonly object renderLock = new object();

        public AudioService(EffectsService effectsService)
        {
            this.renderers = new List<IAudioRenderer>();
            this.effects = new List<IAudioEffect>();
            this.effectsService = effectsService;
        }

        public void SetAudioCapture(AudioCapture capture)
        {
            // Choosing the same device again keeps the current subscriptions; a null capture only
            // matches a null capture, not one for the default device, whose id is null.
            if (this.capture?.DeviceId == capture?.DeviceId && (this.capture is null) == (capture is null))
            {
                return;
            }
            // The previous capture is unsubscribed before Release so its later events no longer
            // reach this pipeline.
            if (!(this.capture is null))
            {
                this.capture.FormatChanged -= CaptureService_FormatChanged;
                this.capture.SamplesArrived -= CaptureService_SamplesArrived;
                this.capture.Release();
            }
            this.capture = capture;
            if (!(this.capture is null))
            {
                // A capture that already knows its format has it applied at once instead of
                // waiting for the next FormatChanged; the handler ignores sender and args.
                if (!(this.capture.AudioFormat is null))
                {
                    CaptureService_FormatChanged(this, null);
                }
                this.capture.FormatChanged += CaptureService_FormatChanged;
                this.capture.SamplesArrived += CaptureService_SamplesArrived;
            }
        }

        private void CaptureService_FormatChanged(object sender, EventArgs e)
        {
            lock (renderLock)
            {
                for (int i = 0; i < effects.Count; i++)
                {
                    SetEffectFormat(effects[i]);
                }
                for (int i = 0; i < renderers.Count; i++)
                {
                    SetRendererFormat(renderers[i]);
                }
            }
        }

        private void CaptureService_SamplesArrived(object sender, byte[] buffer, int offset, int count)
        {
            int currentCount = count;
            int currentOffset = offset;
            byte[] currentBuffer = buffer;
            // Holding the lock for the whole batch keeps SetEffects from disposing an effect while
            // it is processing.
            lock (renderLock)
            {
                for (int i = 0; i < effects.Count; i++)
                {
                    (currentBuffer, currentOffset, currentCount) = effects[i].Process(currentBuffer, currentOffset, currentCount);
                }
                for (int i = 0; i < renderers.Count; i++)
                {
                    renderers[i].AddSamples(currentBuffer, currentOffset, currentCount);
                }
            }
        }

        public void RegisterRenderer(IAudioRenderer audioRenderer)
        {
            lock (renderLock)
            {
                // Null and already registered renderers are ignored, so none is fed twice; a new
                // renderer gets the current format right away if one is known.
                if (!(audioRenderer is null) && !renderers.Contains(audioRenderer))
                {
                    renderers.Add(audioRenderer);
                    SetRendererFormat(audioRenderer);
                }
            }
        }

        public void RemoveRenderer(IAudioRenderer audioRenderer)
        {
            lock (renderLock)
            {
                // Does nothing for a renderer not in the list and does not dispose it.
                renderers.Remove(audioRenderer);
            }
        }

        public void SetEffects(params Effect[] effects)
        {
            lock (renderLock)
            {
                // Old effects that implement IDisposable are disposed before the list is cleared;
                // one effect is then created per setting in order, nulls are skipped, and a null
                // array leaves the chain empty.
                for (int i = 0; i < this.effects.Count; i++)
                {
                    if (this.effects[i] is IDisposable d)
                    {
                        d.Dispose();
                    }
                }
                this.effects.Clear();
                if (effects != null)
                {
                    foreach (Effect effectSetting in effects)
                    {
                        IAudioEffect effect = effectsService.CreateAudioEffect(effectSetting, false);
                        if (!(effect is null))
                        {
                            this.effects.Add(effect);
                            SetEffectFormat(effect);
                        }
                    }
                }
            }
        }

        private void SetEffectFormat(IAudioEffect effect)
        {
            // With no capture or no known format yet, the effect is left unset until FormatChanged
            // fires.
            if (!(capture?.AudioFormat is null))
            {
                effect.SetFormat(capture?.AudioFormat);
            }
        }

        private void SetRendererFormat(IAudioRenderer renderer)
        {
            if (!(capture?.AudioFormat is null))
            {
                renderer.SetFormat(capture?.AudioFormat);
            }
        }

        public void Dispose()
        {
            SetAudioCapture(null);
            SetEffects(Array.Empty<Effect>());
            // Walks backwards because RemoveRenderer shrinks the list; each renderer is removed
            // from the pipeline before it is disposed.
            for (int i = renderers.Count - 1; i >= 0; i--)
            {
                IAudioRenderer renderer = renderers[i];
                RemoveRenderer(renderer);
                if (renderer is IDisposable d)
                {
                    d.Dispose();
                }
            }
        }
    }
}
