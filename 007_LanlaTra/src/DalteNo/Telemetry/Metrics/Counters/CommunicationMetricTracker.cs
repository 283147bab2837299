/*
 * Counts outbound communication requests and classifies each finished one by elapsed time, server
 * error status and exception. A caller gets a context from StartRequest, which increments the
 * request count and stamps the start time from the injected clock. The caller may record a status
 * code or exception on that context through its chaining With methods, then passes it to
 * StopRequest. StopRequest measures elapsed time against the same clock and adds it to a running
 * total. It also increments one of four latency buckets and, where they apply, the server-error
 * and exception counters.
 */
using System;
using System.Net;
using DalteNo.Wrappers;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters
{
    public interface ICommunicationMetricTracker
    {
        IRequestMetricContext StartRequest();
        void StopRequest(IRequestMetricContext context);
    }

    public class CommunicationRequestCounter : IntMetricCounter
    {
        public override string Name => "communicationRequestCount";
    }

    public class CommunicationRequestTotalTimeCounter : LongMetricCounter
    {
        public override string Name => "communicationRequestTotalTimeMs";
    }

    public class CommunicationServerErrorCounter : IntMetricCounter
    {
        public override string Name => "communicationServerErrorCount";
    }

    public class CommunicationResponseTimeLessThan100MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan100Ms";
    }

    public class CommunicationResponseTimeLessThan1_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan1_000Ms";
    }

    public class CommunicationResponseTimeLessThan10_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan10_000Ms";
    }

    public class CommunicationResponseTimeGreaterThan10_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeGreaterThan10_000Ms";
    }

    public class CommunicationExceptionCounter : IntMetricCounter
    {
        public override string Name => "communicationExceptionCount";
    }

    public class CommunicationMetricTracker : ICommunicationMetricTracker
    {
        /// <summary>
        /// Both the start stamp and the stop reading come from this one clock, so elapsed time is
        /// the difference of two values from the same source.
        /// </summary>
        private readonly IDateTime _dateTimeWrap;
        private readonly CommunicationRequestCounter _communicationRequestCounter;
        private readonly CommunicationRequestTotalTimeCounter _communicationRequestTotalTimeCounter;
        private readonly CommunicationServerErrorCounter _communicationServerErrorCounter;
        private readonly CommunicationResponseTimeLessThan100MsCounter _communicationCountResponseTimeLessThan100MsCounter;
        private readonly CommunicationResponseTimeLessThan1_000MsCounter _communicationCountResponseTimeLessThan1_000MsCounter;
        private readonly CommunicationResponseTimeLessThan10_000MsCounter _communicationCountResponseTimeLessThan10_000MsCounter;
        private readonly CommunicationResponseTimeGreaterThan10_000MsCounter _communicationResponseTimeGreaterThan10_000MsCounter;
        private readonly CommunicationExceptionCounter _communicationExceptionCounter;

        public CommunicationMetricTracker(IDateTime dateTimeWrap,
            CommunicationRequestCounter communicationRequestCounter,
            CommunicationRequestTotalTimeCounter communicationRequestTotalTimeCounter,
            CommunicationServerErrorCounter communicationServerErrorCounter,
            CommunicationResponseTimeLessThan100MsCounter communicationCountResponseTimeLessThan100MsCounter,
            CommunicationResponseTimeLessThan1_000MsCounter communicationCountResponseTimeLessThan1_000MsCounter,
            CommunicationResponseTimeLessThan10_000MsCounter communicationCountResponseTimeLessThan10_000MsCounter,
            CommunicationResponseTimeGreaterThan10_000MsCounter communicationResponseTimeGreaterThan10_000MsCounter,
            CommunicationExceptionCounter communicationExceptionCounter
        )
        {
            _dateTimeWrap = dateTimeWrap;
            _communicationRequestCounter = communicationRequestCounter;
            _communicationRequestTotalTimeCounter = communicationRequestTotalTimeCounter;
            _communicationServerErrorCounter = communicationServerErrorCounter;
            _communicationCountResponseTimeLessThan100MsCounter = communicationCountResponseTimeLessThan100MsCounter;
            _communicationCountResponseTimeLessThan1_000MsCounter = communicationCountResponseTimeLessThan1_000MsCounter;
            _communicationCountResponseTimeLessThan10_000MsCounter = communicationCountResponseTimeLessThan10_000MsCounter;
            _communicationResponseTimeGreaterThan10_000MsCounter = communicationResponseTimeGreaterThan10_000MsCounter;
            _communicationExceptionCounter = communicationExceptionCounter;
        }

        /// <summary>
        /// The request is counted here at start, not at stop. A context that never reaches
        /// StopRequest still adds to the request count, but to no timing bucket or total.
        /// </summary>
        public IRequestMetricContext StartRequest()
        {
            _communicationRequestCounter.Increment();
            return new RequestMetricContext(_dateTimeWrap);
        }
        
        public void StopRequest(IRequestMetricContext context)
        {
            // Elapsed time is the clock's current value minus the context's start stamp. If that
            // span is negative, it falls into the under-100 ms bucket and lowers the total.
            var elapsedTime = _dateTimeWrap.Now - context.StartTime;

            // The cast truncates toward zero, so 99.7 ms adds 99 to the total, while the bucket
            // tests below still compare 99.7.
            _communicationRequestTotalTimeCounter.Increment((long) elapsedTime.TotalMilliseconds);

            // Buckets exclude their upper bound: exactly 100 ms goes to the under-1,000 bucket,
            // and exactly 10,000 ms goes to the over-10,000 bucket. For example, 250.4 ms fails
            // this test and passes the next, so only the under-1,000 counter is incremented.
            if (elapsedTime.TotalMilliseconds < 100)
            {
                _communicationCountResponseTimeLessThan100MsCounter.Increment();
            } else if (elapsedTime.TotalMilliseconds < 1000)
            {
                _communicationCountResponseTimeLessThan1_000MsCounter.Increment();
            } else if (elapsedTime.TotalMilliseconds < 10000)
            {
                _communicationCountResponseTimeLessThan10_000MsCounter.Increment();
            } else
            {
                _communicationResponseTimeGreaterThan10_000MsCounter.Increment();
            }

            // StatusCode defaults to OK on the context, so a request with no recorded status never
            // counts as a server error. Any code of 500 or above, such as 503, increments it.
            if ((int) context.StatusCode >= 500)
            {
                _communicationServerErrorCounter.Increment();
            }

            // This check is independent of the status check, so one request can count as both a
            // server error and an exception.
            if (context.Exception != null)
            {
                _communicationExceptionCounter.Increment();
            }
        }
    }
    
    /// <summary>
    /// Per-request record. StartTime is fixed at construction. The With methods overwrite status or
    /// exception and return the same instance, so calls can be chained and the last value set wins.
    /// </summary>
    public class RequestMetricContext : IRequestMetricContext
    {
        public DateTime StartTime { get; }
        
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        public Exception Exception { get; private set; }

        public RequestMetricContext(IDateTime dateTimeWrap)
        {
            this.StartTime = dateTimeWrap.Now;
        }

        public IRequestMetricContext WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public IRequestMetricContext WithException(Exception exception)
        {
            Exception = exception;
            return this;
        }
    }

    public interface IRequestMetricContext
    {
        DateTime StartTime { get; }
        HttpStatusCode StatusCode { get; }
        Exception Exception { get; }

        IRequestMetricContext WithStatusCode(HttpStatusCode statusCode);
        IRequestMetricContext WithException(Exception exception);
    }
}
