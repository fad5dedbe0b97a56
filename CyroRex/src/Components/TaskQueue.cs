/*
 * Runs async operations one at a time through a SemaphoreSlim with a count of 1. Each Enqueue
 * waits for the slot, invokes the generator, awaits it, and releases in a finally block, so an
 * exception or fault still lets the next caller in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyroRex.Components
{
    public class TaskQueue
    {
        private readonly SemaphoreSlim _semaphore;

        public TaskQueue()
        {
            this._semaphore = new SemaphoreSlim(1);
        }

        public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
        {
            await this._semaphore.WaitAsync();
            try
            {
                // The generator is called only after the slot is held, so the operation does not
                // start before its turn.
                return await taskGenerator();
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task Enqueue(Func<Task> taskGenerator)
        {
            await this._semaphore.WaitAsync();
            try
            {
                await taskGenerator();
            }
            finally
            {
                this._semaphore.Release();
            }
        }
    }
}
