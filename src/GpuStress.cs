using System;
using System.Collections.Generic;
using System.Diagnostics;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace PCHealthLab.Diagnostics
{
    // A real GPU load, not a sensor read: a DirectCompute shader whose pass length is calibrated
    // against a target dispatch time, with every pass read back to the CPU so the time measured is
    // the time the GPU actually spent.

    internal sealed class GpuStress : IDisposable
    {
        // The length one calibrated pass aims for.
        private const int TargetDispatchMs = 100;

        /// <summary>
        /// Upper bound on the loop count a calibrated pass may use; calibration stops once it
        /// reaches this.
        /// </summary>
        private const int MaxIterations = 4_194_304;

        /// <summary>
        /// Must match numthreads(256, 1, 1) in the shader for the thread total to hold.
        /// </summary>
        private const int Groups = 4096;            // 4096 groups of 256 threads: 1,048,576 threads
        /// <summary>
        /// 65,536 floats, matching the 0xFFFF index mask in the shader, so threads past that count
        /// share slots.
        /// </summary>
        private const int OutputFloats = 1024 * 64;

        // Each thread runs its own pair of coupled sin/cos updates whose inputs change every
        // iteration, so the loop cannot be folded away.
        private const string Shader = @"
RWStructuredBuffer<float> Output : register(u0);
cbuffer Params : register(b0) { uint Iterations; uint3 Pad; }

[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float x = (float)(id.x & 1023) * 0.001f + 0.5f;
    float y = 1.0f - x;
    [loop] for (uint i = 0; i < Iterations; i++)
    {
        x = x * 1.000001f + sin(y) * 0.5f;
        y = y * 0.999999f + cos(x) * 0.5f;
    }
    Output[id.x & 0xFFFF] = x + y;
}";

        private readonly Device _device;
        private readonly DeviceContext _context;
        private readonly ComputeShader _shader;
        private readonly Buffer _output;
        private readonly UnorderedAccessView _outputView;
        private readonly Buffer _staging;
        private readonly Buffer _params;

        public string AdapterName { get; }
        public long DedicatedVideoMemory { get; }
        public int Iterations { get; private set; } = 64;

        /// <summary>
        /// Takes no ownership of the adapter; the caller disposes it after construction.
        /// </summary>
        private GpuStress( Adapter1 adapter )
        {
            AdapterName = adapter.Description1.Description.Trim();
            DedicatedVideoMemory = ( long )adapter.Description1.DedicatedVideoMemory;

            // A device of its own on the chosen adapter.
            _device = new Device( adapter, DeviceCreationFlags.None, FeatureLevel.Level_11_0 );
            _context = _device.ImmediateContext;

            using ( var compiled = ShaderBytecode.Compile( Shader, "main", "cs_5_0", ShaderFlags.OptimizationLevel3 ) )
            {
                _shader = new ComputeShader( _device, compiled );
            }

            _output = new Buffer( _device, new BufferDescription
            {
                SizeInBytes = OutputFloats * 4,
                BindFlags = BindFlags.UnorderedAccess,
                OptionFlags = ResourceOptionFlags.BufferStructured,
                StructureByteStride = 4,
                Usage = ResourceUsage.Default
            } );
            _outputView = new UnorderedAccessView( _device, _output );

            _staging = new Buffer( _device, new BufferDescription
            {
                SizeInBytes = OutputFloats * 4,
                Usage = ResourceUsage.Staging,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.BufferStructured,
                StructureByteStride = 4
            } );

            _params = new Buffer( _device, 16, ResourceUsage.Default, BindFlags.ConstantBuffer,
                CpuAccessFlags.None, ResourceOptionFlags.None, 0 );

            // The bindings never change between passes; only the constant-buffer contents do.
            _context.ComputeShader.Set( _shader );
            _context.ComputeShader.SetUnorderedAccessView( 0, _outputView );
            _context.ComputeShader.SetConstantBuffer( 0, _params );
        }

        /// <summary>
        /// A plain description for display; Software marks WARP or the Basic Render Driver.
        /// </summary>
        public sealed class AdapterInfo
        {
            public string Name = "";
            public long DedicatedVideoMemory;
            public bool Software;
        }

        // Every adapter on the machine. It only opens the factory and reads descriptions.
        public static List<AdapterInfo> ListAdapters()
        {
            var result = new List<AdapterInfo>();
            try
            {
                using ( var factory = new Factory1() )
                {
                    foreach ( var adapter in factory.Adapters1 )
                    {
                        using ( adapter )
                        {
                            var desc = adapter.Description1;
                            result.Add( new AdapterInfo
                            {
                                Name = desc.Description.Trim(),
                                DedicatedVideoMemory = ( long )desc.DedicatedVideoMemory,
                                Software = (desc.Flags & AdapterFlags.Software) != 0 || desc.Description.IndexOf( "Microsoft Basic Render", StringComparison.OrdinalIgnoreCase ) >= 0
                            } );
                        }
                    }
                }
            }
            catch
            {
                // DXGI missing or refusing - there is no adapter list to give.
            }
            return result;
        }

        /// <summary>
        /// Picks the non-software adapter with the most dedicated video memory; returns null and
        /// sets error when none is found or creation throws.
        /// </summary>
        public static GpuStress TryCreate( out string error )
        {
            error = null;
            try
            {
                using ( var factory = new Factory1() )
                {
                    Adapter1 chosen = null;
                    foreach ( var adapter in factory.Adapters1 )
                    {
                        var desc = adapter.Description1;
                        if ( (desc.Flags & AdapterFlags.Software) != 0 ||
                             desc.Description.IndexOf( "Microsoft Basic Render", StringComparison.OrdinalIgnoreCase ) >= 0 )
                        {
                            // Every adapter that is not kept is disposed here, so only the chosen
                            // one stays open.
                            adapter.Dispose();
                            continue;
                        }

                        // Ties keep the adapter enumerated first.
                        if ( chosen == null || ( long )desc.DedicatedVideoMemory > ( long )chosen.Description1.DedicatedVideoMemory )
                        {
                            chosen?.Dispose();
                            chosen = adapter;
                        }
                        else
                        {
                            adapter.Dispose();
                        }
                    }

                    if ( chosen == null )
                    {
                        error = "no hardware Direct3D 11 adapter - only the Microsoft Basic Render Driver is present";
                        return null;
                    }

                    // The device holds its own reference to the adapter, so the wrapper can be
                    // released once construction is done.
                    using ( chosen )
                    {
                        return new GpuStress( chosen );
                    }
                }
            }
            catch ( Exception exception )
            {
                error = exception.Message;
                return null;
            }
        }

        public void Calibrate()
        {
            Iterations = 64;
            // At most 16 passes; each starts from the count the previous pass set, so the loop
            // ends on a pass of 60 ms or more or at the cap.
            for ( var i = 0; i < 16; i++ )
            {
                var elapsed = RunOnce();
                // A pass of 60 ms or more, or the iteration cap, ends the calibration.
                if ( elapsed >= 60 || Iterations >= MaxIterations ) break;
                // Grows by at least double and at most to the count the last pass predicts for 100
                // ms, with the elapsed time floored at 0.5 ms; for example 64 iterations measured
                // at 2 ms give max(128, 64*100/2 = 3200) = 3200.
                Iterations = ( int )Math.Min( MaxIterations, Math.Max( Iterations * 2L, ( long )(Iterations * ( double )TargetDispatchMs / Math.Max( elapsed, 0.5 )) ) );
            }
        }

        // One pass: update the iteration count, dispatch, then copy the output back and map it on the
        // CPU. The map is a barrier on the GPU queue, so the time this returns is the time the shader
        // finished, not the time it was submitted.
        public double RunOnce()
        {
            // The constant buffer is 16 bytes, so the count is padded with three zeros to fill it.
            _context.UpdateSubresource( new uint[] { ( uint )Iterations, 0, 0, 0 }, _params );

            // Timing starts after the upload so only dispatch, copy and map are measured.
            var total = Stopwatch.StartNew();
            _context.Dispatch( Groups, 1, 1 );

            // A default-usage buffer cannot be mapped for reading, so the output is copied into
            // the staging buffer first.
            _context.CopyResource( _output, _staging );
            _context.MapSubresource( _staging, 0, MapMode.Read, MapFlags.None );
            _context.UnmapSubresource( _staging, 0 );
            total.Stop();

            // A pass that runs past the driver's timeout can reset the device, which this check
            // reports instead of returning a time.
            var reason = _device.DeviceRemovedReason;
            if ( reason.Failure )
                throw new InvalidOperationException( "GPU device removed during the test (driver reset / TDR): " + reason.ToString() );

            return total.Elapsed.TotalMilliseconds;
        }

        public void Dispose()
        {
            // Unbinds the view before the resources it points at are released.
            _context.ComputeShader.SetUnorderedAccessView( 0, null );
            _params.Dispose();
            _staging.Dispose();
            _outputView.Dispose();
            _output.Dispose();
            _shader.Dispose();
            _context.Dispose();
            _device.Dispose();
        }
    }
}
