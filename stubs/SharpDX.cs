// Stand-in for Direct3D 11 and the GPU as SharpDX wraps them: the adapters (name, dedicated video
// memory in bytes, software flag, speed in thread-iterations a second) come from the stand-in
// machine's adapters.csv. A Dispatch of groups x 256 threads takes the iteration count in the
// bound constant buffer times that thread count, divided by the adapter's speed; MapSubresource
// returns once it is done. A dispatch of over 2 s is cut off there and removes the device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PCHealthLab.Stubs;
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace SharpDX
{
    public struct Result
    {
        public readonly int Code;
        public Result(int code) { Code = code; }
        public bool Failure => Code < 0;
        public override string ToString() => "HRESULT: [0x" + Code.ToString("X8") + "]";
    }
}

namespace SharpDX.DXGI
{
    [Flags]
    public enum AdapterFlags { None = 0, Remote = 1, Software = 2 }

    public struct AdapterDescription1
    {
        public string Description;
        public long DedicatedVideoMemory;
        public AdapterFlags Flags;
    }

    public class Adapter1 : IDisposable
    {
        internal double Speed;
        public AdapterDescription1 Description1 { get; internal set; }
        public void Dispose() { }
    }

    public class Factory1 : IDisposable
    {
        // Name,DedicatedVideoMemory,Software,Speed
        public Adapter1[] Adapters1 =>
            File.ReadAllLines(Machine.File("adapters.csv")).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).Select(f => new Adapter1
            {
                Description1 = new AdapterDescription1 { Description = f[0], DedicatedVideoMemory = long.Parse(f[1]), Flags = bool.Parse(f[2]) ? AdapterFlags.Software : AdapterFlags.None },
                Speed = double.Parse(f[3], CultureInfo.InvariantCulture)
            }).ToArray();

        public void Dispose() { }
    }
}

namespace SharpDX.Direct3D
{
    public enum FeatureLevel { Level_11_0 = 0xB000 }
}

namespace SharpDX.D3DCompiler
{
    [Flags]
    public enum ShaderFlags { OptimizationLevel3 = 1 << 15 }

    public class CompilationResult : IDisposable
    {
        internal byte[] Bytecode;
        public static implicit operator byte[](CompilationResult result) => result.Bytecode;
        public void Dispose() { }
    }

    public static class ShaderBytecode
    {
        // No HLSL compiler here: the "bytecode" is the source, once its entry point is found.
        public static CompilationResult Compile(string source, string entryPoint, string profile, ShaderFlags flags)
        {
            if (source.IndexOf(" " + entryPoint + "(", StringComparison.Ordinal) < 0) throw new ArgumentException("entry point " + entryPoint + " not found");
            return new CompilationResult { Bytecode = Encoding.UTF8.GetBytes(source) };
        }
    }
}

namespace SharpDX.Direct3D11
{
    [Flags] public enum DeviceCreationFlags { None = 0 }
    [Flags] public enum BindFlags { None = 0, ConstantBuffer = 4, UnorderedAccess = 128 }
    [Flags] public enum ResourceOptionFlags { None = 0, BufferStructured = 64 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [Flags] public enum CpuAccessFlags { None = 0, Read = 0x20000 }
    public enum MapMode { Read = 1 }
    [Flags] public enum MapFlags { None = 0 }

    public struct BufferDescription
    {
        public int SizeInBytes;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public int StructureByteStride;
    }

    public struct DataBox { }

    public class Device : IDisposable
    {
        private const int DXGI_ERROR_DEVICE_HUNG = unchecked((int)0x887A0006);
        private static readonly TimeSpan RemovalLimit = TimeSpan.FromSeconds(2);
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly double _speed;
        private TimeSpan _busyUntil;
        internal bool Removed;

        /// <summary>
        /// Flags and feature levels are ignored here, whereas the real constructor fails when the
        /// adapter supports none of the requested levels.
        /// </summary>
        public Device(Adapter1 adapter, DeviceCreationFlags flags, params FeatureLevel[] levels)
        {
            _speed = adapter.Speed;
            ImmediateContext = new DeviceContext(this);
        }

        public DeviceContext ImmediateContext { get; }
        public Result DeviceRemovedReason => new Result(Removed ? DXGI_ERROR_DEVICE_HUNG : 0);

        internal void Run(double threadIterations)
        {
            var duration = TimeSpan.FromSeconds(threadIterations / _speed);
            if (duration > RemovalLimit)
            {
                duration = RemovalLimit;
                Removed = true;
            }
            _busyUntil = (_busyUntil > _clock.Elapsed ? _busyUntil : _clock.Elapsed) + duration;
        }

        internal void Finish()
        {
            var left = _busyUntil - _clock.Elapsed;
            if (left > TimeSpan.Zero) Thread.Sleep(left);
        }

        public void Dispose() { }
    }

    public class DeviceContext : IDisposable
    {
        private readonly Device _device;
        internal DeviceContext(Device device) { _device = device; ComputeShader = new ComputeShaderStage(); }

        public ComputeShaderStage ComputeShader { get; }

        public void UpdateSubresource(uint[] data, Resource resource) => resource.Data = (uint[])data.Clone();

        public void Dispatch(int x, int y, int z)
        {
            if (_device.Removed || ComputeShader.Shader == null) return;
            uint iterations = ComputeShader.ConstantBuffers.TryGetValue(0, out var parameters) && parameters.Data != null ? parameters.Data[0] : 0;
            _device.Run((double)x * y * z * 256 * iterations);
        }

        /// <summary>
        /// Nothing is copied, so the destination never receives the source's contents. Direct3D's
        /// CopyResource does copy them.
        /// </summary>
        public void CopyResource(Resource source, Resource destination) { }

        /// <summary>
        /// This only waits for the simulated work to finish and returns an empty DataBox with no
        /// data pointer. The real call returns a pointer to the mapped memory.
        /// </summary>
        public DataBox MapSubresource(Resource resource, int subresource, MapMode mode, MapFlags flags)
        {
            _device.Finish();
            return new DataBox();
        }

        public void UnmapSubresource(Resource resource, int subresource) { }
        public void Dispose() { }
    }

    public class ComputeShaderStage
    {
        internal ComputeShader Shader;
        internal readonly Dictionary<int, Buffer> ConstantBuffers = new Dictionary<int, Buffer>();
        public void Set(ComputeShader shader) => Shader = shader;
        public void SetUnorderedAccessView(int slot, UnorderedAccessView view) { }
        public void SetConstantBuffer(int slot, Buffer buffer) => ConstantBuffers[slot] = buffer;
    }

    public class ComputeShader : IDisposable
    {
        public ComputeShader(Device device, byte[] shaderBytecode) { }
        public void Dispose() { }
    }

    public class Resource : IDisposable
    {
        internal uint[] Data;
        public void Dispose() { }
    }

    public class Buffer : Resource
    {
        public Buffer(Device device, BufferDescription description) { }
        public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags cpuAccessFlags, ResourceOptionFlags optionFlags, int structureByteStride) { }
    }

    public class UnorderedAccessView : IDisposable
    {
        public UnorderedAccessView(Device device, Resource resource) { }
        public void Dispose() { }
    }
}
