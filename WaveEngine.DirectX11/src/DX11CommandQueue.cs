/*
 * Collects DX11CommandBuffers and replays them on the device's immediate context. Every buffer
 * handed out by CommandBuffer is tracked in created, and a buffer is queued for execution through
 * CommitCommandBuffer. Submit executes the committed buffers in commit order and then disposes
 * every created buffer, committed or not, so no buffer outlives the Submit that follows its
 * creation.
 */
using System.Collections.Generic;
using System.Threading;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using CommandBuffer = WaveEngine.Common.Graphics.CommandBuffer;

namespace WaveEngine.DirectX11
{
    /// <summary>Runs committed command buffers on the immediate context.</summary>
    public class DX11CommandQueue : CommandQueue
    {
        private readonly DX11GraphicsContext context;
        private readonly List<DX11CommandBuffer> committed = new List<DX11CommandBuffer>();
        private readonly List<DX11CommandBuffer> created = new List<DX11CommandBuffer>();

        public DX11CommandQueue(DX11GraphicsContext context)
        {
            this.context = context;
        }

        public override CommandBuffer CommandBuffer()
        {
            var commandBuffer = new DX11CommandBuffer(this.context, this);
            this.created.Add(commandBuffer);
            return commandBuffer;
        }

        public void CommitCommandBuffer(DX11CommandBuffer commandBuffer)
        {
            this.committed.Add(commandBuffer);
        }

        public override void Submit()
        {
            var immediate = this.context.DXDevice.ImmediateContext;
            foreach (var commandBuffer in this.committed)
            {
                commandBuffer.Execute(immediate);
            }

            this.committed.Clear();
            // Disposal happens only after every committed buffer has run, so a buffer is never
            // disposed before its commands execute.
            this.created.ForEach(c => c.Dispose());
            this.created.Clear();
        }

        /// <summary>Blocks until the GPU has finished the work submitted so far.</summary>
        public override void WaitIdle()
        {
            var immediate = this.context.DXDevice.ImmediateContext;
            // An event query is ended after all the work submitted so far. Flush pushes the queued
            // commands to the GPU so the query can complete, and the loop yields the thread until
            // the GPU signals the query.
            using (var query = new Query(this.context.DXDevice, new QueryDescription { Type = QueryType.Event }))
            {
                immediate.End(query);
                immediate.Flush();
                while (!immediate.IsDataAvailable(query))
                {
                    Thread.Yield();
                }
            }
        }

        public override void Dispose()
        {
            this.committed.Clear();
            this.created.ForEach(c => c.Dispose());
            this.created.Clear();
        }
    }
}
