// Stand-in for Windows.Foundation (async operations, typed events), Windows.Storage.Streams
// (buffers) and the System extension that makes a WinRT async operation awaitable.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        /// <summary>
        /// In WinRT, AsTask is an extension method rather than an interface member; the real
        /// interface exposes Completed and GetResults instead.
        /// </summary>
        Task<TResult> AsTask();
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        public AsyncOperation(Func<TResult> func)
        {
            task = Task.Run(func);
        }

        public Task<TResult> AsTask()
        {
            return task;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class Buffer : IBuffer
    {
        public byte[] Data;

        public uint Length { get { return (uint)Data.Length; } }
    }

    public class DataWriter
    {
        private readonly List<byte> data = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            data.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer { Data = data.ToArray() };
            data.Clear();
            return buffer;
        }
    }

    public class DataReader
    {
        private readonly byte[] data;
        private int position;

        private DataReader(byte[] data)
        {
            this.data = data;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Accepts only this stub's Buffer, unlike WinRT, which reads any IBuffer.
            return new DataReader(((Buffer)buffer).Data);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}
