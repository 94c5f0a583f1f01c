// Stand-in for Unity.Collections, Unity.Jobs and Unity.Profiling: NativeArray stores its data in a managed array; jobs run at once.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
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

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = (T[])array.Clone();
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            m_Buffer = array.ToArray();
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

        public Unity.Jobs.JobHandle Dispose(Unity.Jobs.JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public void CopyFrom(T[] array) => Array.Copy(array, Buffer, Length);
        public void CopyFrom(NativeArray<T> array) => Array.Copy(array.Buffer, Buffer, Length);
        public void CopyTo(T[] array) => Array.Copy(Buffer, array, Length);
        public void CopyTo(NativeArray<T> array) => Array.Copy(Buffer, array.Buffer, Length);
        public T[] ToArray() => (T[])Buffer.Clone();

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => Array.Copy(src.Buffer, srcIndex, dst.Buffer, dstIndex, length);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.Buffer, dst.Buffer, length);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The backing store (stand-in: lets the engine side read the data the way it would read native memory).</summary>
        internal T[] Managed => m_Buffer;
    }
}

namespace Unity.Jobs
{
    /// <summary>A finished job: the stand-in runs jobs at once, so Complete has nothing to wait for.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        public static void ScheduleBatchedJobs()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
    }

    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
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

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }

        public void Begin()
        {
        }

        public void End()
        {
        }

        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute { }
}
