// Stand-in for Unity.Collections, Unity.Jobs and Unity.Profiling: NativeArray stores its data in a managed array; jobs run at once.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    /// <summary>A fixed-size array; copies of the struct share the same storage, as the engine's do.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            m_Buffer = new T[length];
        }

        public bool IsCreated => m_Buffer != null;

        public int Length => m_Buffer?.Length ?? 0;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        private T[] Buffer => m_Buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        public void Dispose()
        {
            if (m_Buffer == null)
            {
                throw new ObjectDisposedException("The NativeArray has already been deallocated.");
            }
            m_Buffer = null;
        }
        public T[] ToArray() => (T[])Buffer.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Jobs
{
    /// <summary>A finished job: the stand-in runs jobs at once, so Complete has nothing to wait for.</summary>
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>Runs Execute for every index, in order, before returning.</summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
    }
}
