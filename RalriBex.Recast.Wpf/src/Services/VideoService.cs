/*
 * Runs each frame from the current VideoCapture through an ordered chain of video effects and
 * copies the result into every registered renderer. SetVideoCapture moves the event subscriptions
 * to the new capture and releases the old one. FormatChanged pushes the capture's VideoFormat to
 * all effects and renderers, and effects or renderers added later get it when they are added, if a
 * format is known. One lock guards both lists, so frame processing, format changes, registration
 * and effect replacement never interleave.
 */
namespace RalriBex.Recast.Wpf.Services
{
    using RalriBex.Recast.Wpf.Effects;
    using RalriBex.Recast.Wpf.Models;
    using SharpDX.Direct3D11;
    using System;
    using System.Collections.Generic;

    public abstract class VideoService : IDisposable
    {
        /// <summary>
        /// Receives copies in registration order, and duplicates are kept out by RegisterRenderer.
        /// </summary>
        private readonly List<IVideoRenderer> renderers;
        /// <summary>
        /// Applied in list order, and each effect's output is the next one's input.
        /// </summary>
        private readonly List<IVideoEffect> effects;
        private readonly EffectsService effectsService;
        private readonly object renderLock = new object();
        private VideoCapture capture;

        public VideoService(EffectsService effectsService)
        {
            this.renderers = new List<IVideoRenderer>();
            this.effects = new List<IVideoEffect>();
            this.effectsService = effectsService;
        }

        public void SetVideoCapture(VideoCapture capture)
        {
            // Setting the same device again is a no-op; a null capture only matches a null capture,
            // not one with a null device id.
            if (this.capture?.DeviceId == capture?.DeviceId && (this.capture is null) == (capture is null))
            {
                return;
            }

            if (this.capture != null)
            {
                this.capture.FormatChanged -= CaptureService_FormatChanged;
                this.capture.TextureArrived -= CaptureService_TextureArrived;
                // Handlers are detached before Release, so the old capture can no longer deliver
                // frames or format changes here.
                this.capture.Release();
            }

            this.capture = capture;

            if (this.capture != null)
            {
                if (this.capture.VideoFormat != null)
                {
                    // The format is already known, so it is applied before subscribing. The
                    // handler ignores its sender and arguments, so passing this and null is
                    // enough.
                    CaptureService_FormatChanged(this, null);
                }
                this.capture.FormatChanged += CaptureService_FormatChanged;
                this.capture.TextureArrived += CaptureService_TextureArrived;
            }
        }

        private void CaptureService_TextureArrived(object sender, Texture2D texture)
        {
            // An effect may return the same texture or a different one, and renderers copy
            // whatever the last effect returned.
            var processedTexture = texture;
            IVideoRenderer[] renderersToDraw;
            lock (this.renderLock)
            {
                for (int i = 0; i < this.effects.Count; i++)
                {
                    processedTexture = this.effects[i].ProcessFrame(processedTexture);
                }

                for (int i = 0; i < this.renderers.Count; i++)
                {
                    this.renderers[i].CopyResource(processedTexture);
                }

                // Snapshot of the renderers that received this frame's copy, used for the render
                // requests below.
                renderersToDraw = this.renderers.ToArray();
            }

            // Render requests are made outside the lock so rendering does not hold up the next
            // frame. They go to the renderers copied under the lock.
            for (int i = 0; i < renderersToDraw.Length; i++)
            {
                renderersToDraw[i].RequestRender();
            }
        }

        private void CaptureService_FormatChanged(object sender, EventArgs e)
        {
            lock (this.renderLock)
            {
                for (int i = 0; i < this.effects.Count; i++)
                {
                    SetEffectFormat(this.effects[i]);
                }
                for (int i = 0; i < this.renderers.Count; i++)
                {
                    SetRendererFormat(this.renderers[i]);
                }
            }
        }

        public void RegisterRenderer(IVideoRenderer videoRenderer)
        {
            lock (this.renderLock)
            {
                // Null and already registered renderers are ignored. A new renderer gets the
                // current format at once, if one is known.
                if (videoRenderer != null && !this.renderers.Contains(videoRenderer))
                {
                    this.renderers.Add(videoRenderer);
                    SetRendererFormat(videoRenderer);
                }
            }
        }

        public void RemoveRenderer(IVideoRenderer videoRenderer)
        {
            lock (this.renderLock)
            {
                // Removing a renderer that isn't registered does nothing, and the renderer isn't
                // disposed here.
                this.renderers.Remove(videoRenderer);
            }
        }

        public void SetEffects(params Effect[] effects)
        {
            lock (this.renderLock)
            {
                // The old effects that implement IDisposable are disposed before the list is
                // replaced.
                for (int i = 0; i < this.effects.Count; i++)
                {
                    var effect = this.effects[i];
                    if (effect is IDisposable disposableEffect)
                    {
                        disposableEffect.Dispose();
                    }
                }

                this.effects.Clear();
                // A null array just clears the chain. Effects that CreateVideoEffect returns as
                // null are skipped, and the others keep their given order.
                if (effects != null)
                {
                    foreach (var effect in effects)
                    {
                        var videoEffect = this.effectsService.CreateVideoEffect(effect, false);
                        if (videoEffect != null)
                        {
                            this.effects.Add(videoEffect);
                            SetEffectFormat(videoEffect);
                        }
                    }
                }
            }
        }

        private void SetEffectFormat(IVideoEffect effect)
        {
            // Does nothing without a capture or format. Such effects get the format on the next
            // FormatChanged.
            if (this.capture?.VideoFormat != null)
            {
                effect.SetFormat(this.capture?.VideoFormat);
            }
        }

        private void SetRendererFormat(IVideoRenderer renderer)
        {
            if (this.capture?.VideoFormat != null)
            {
                renderer.SetFormat(this.capture?.VideoFormat);
            }
        }

        public void Dispose()
        {
            // Detaching and releasing the capture first stops frames from arriving while effects
            // and renderers are torn down.
            this.SetVideoCapture(null);
            this.SetEffects(Array.Empty<Effect>());

            // Walks backwards, so removing entries by position doesn't skip any, and each renderer
            // that implements IDisposable is disposed after removal.
            for (int i = this.renderers.Count - 1; i >= 0; i--)
            {
                var renderer = this.renderers[i];
                this.RemoveRenderer(renderer);
                if (renderer is IDisposable renderDisposable)
                {
                    renderDisposable.Dispose();
                }
            }
        }
    }
}
