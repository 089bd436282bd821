/*
 * Base class for timer-driven workers. A derived worker passes a name, an interval and a logger,
 * then calls Start itself, because the constructor creates the timer without arming it. Dispose
 * releases the timer.
 */
using System;
using System.Threading;
using Plugin.Sdk.Interfaces;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Фоновая задача: после Start() вызывает Elapsed() через каждый интервал, не перекрывая вызовы;
    /// исключения из Elapsed() пишутся в журнал.
    /// </summary>
    public abstract class BaseWorker : IWorker
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly Timer _timer;
        private int _running;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
            _timer = new Timer(_ => Tick());
        }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        protected void Start()
        {
            Logger.Information("Worker {Name} started, interval {Interval}", _name, _interval);
            // Uses the same value for the first delay and the period, so the first Elapsed runs
            // one full interval after Start, not immediately.
            _timer.Change(_interval, _interval);
        }

        private void Tick()
        {
            // Exchange sets the flag and returns its previous value. A tick that fires while
            // another is still inside Elapsed sees 1 and is dropped rather than queued.
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;
            try
            {
                Elapsed();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Worker {Name} failed: {ErMsg}", _name, e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public virtual void Dispose()
        {
            _timer.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
