/*
 * Records metrics for communication requests by incrementing a set of injected integer counters. A
 * caller gets a RequestMetricContext from StartRequest, which counts the request and stamps the
 * context with the current clock time. The caller may record a status code or an exception on it,
 * then passes it to StopRequest. StopRequest computes the elapsed time with the same clock and
 * adds its milliseconds to a running total. It then increments exactly one of four response-time
 * buckets, and separately counts 5xx statuses and exceptions.
 */
using System;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class CommunicationMetricTracker : ICommunicationMetricTracker
    {
        private readonly IClockWrap _clockWrap;
        private readonly CommunicationRequestCounter _communicationRequestCounter;
        private readonly CommunicationRequestTotalTimeCounter _communicationRequestTotalTimeCounter;
        private readonly CommunicationServerErrorCounter _communicationServerErrorCounter;
        private readonly CommunicationResponseTimeLessThan100MsCounter _communicationCountResponseTimeLessThan100MsCounter;
        private readonly CommunicationResponseTimeLessThan1_000MsCounter
            _communicationCountResponseTimeLessThan1_000MsCounter;
        private readonly CommunicationResponseTimeLessThan10_000MsCounter
            _communicationCountResponseTimeLessThan10_000MsCounter;
        private readonly CommunicationResponseTimeGreaterThan10_000MsCounter
            _communicationResponseTimeGreaterThan10_000MsCounter;
        private readonly CommunicationExceptionCounter _communicationExceptionCounter;

        public CommunicationMetricTracker(
            IClockWrap clockWrap,
            CommunicationRequestCounter communicationRequestCounter,
            CommunicationRequestTotalTimeCounter communicationRequestTotalTimeCounter,
            CommunicationServerErrorCounter communicationServerErrorCounter,
            CommunicationResponseTimeLessThan100MsCounter communicationCountResponseTimeLessThan100MsCounter,
            CommunicationResponseTimeLessThan1_000MsCounter communicationCountResponseTimeLessThan1_000MsCounter,
            CommunicationResponseTimeLessThan10_000MsCounter communicationCountResponseTimeLessThan10_000MsCounter,
            CommunicationResponseTimeGreaterThan10_000MsCounter communicationResponseTimeGreaterThan10_000MsCounter,
            CommunicationExceptionCounter communicationExceptionCounter)
        {
            _clockWrap = clockWrap;
            _communicationRequestCounter = communicationRequestCounter;
            _communicationRequestTotalTimeCounter = communicationRequestTotalTimeCounter;
            _communicationServerErrorCounter = communicationServerErrorCounter;
            _communicationCountResponseTimeLessThan100MsCounter = communicationCountResponseTimeLessThan100MsCounter;
            _communicationCountResponseTimeLessThan1_000MsCounter = communicationCountResponseTimeLessThan1_000MsCounter;
            _communicationCountResponseTimeLessThan10_000MsCounter =
                communicationCountResponseTimeLessThan10_000MsCounter;
            _communicationResponseTimeGreaterThan10_000MsCounter = communicationResponseTimeGreaterThan10_000MsCounter;
            _communicationExceptionCounter = communicationExceptionCounter;
        }

        /// <summary>
        /// Pair each call with StopRequest on the returned context; a request that is started but
        /// never stopped is counted here but lands in no time bucket.
        /// </summary>
        public IRequestMetricContext StartRequest()
        {
            _communicationRequestCounter.Increment();
            return new RequestMetricContext(_clockWrap);
        }

        public void StopRequest(IRequestMetricContext context)
        {
            // The start time must come from the same clock for this difference to mean anything.
            var responseTime = _clockWrap.Now() - context.StartTime;
            // The cast truncates fractional milliseconds, e.g. 99.7 ms adds 99 to the total.
            _communicationRequestTotalTimeCounter.Increment((long) responseTime.TotalMilliseconds);

            // Buckets are half-open and checked in order: 99.9 ms counts as under 100; exactly 100
            // goes to under 1000; 1000 goes to under 10000; 10000 or more goes to the last bucket.
            if (responseTime.TotalMilliseconds < 100)
            {
                _communicationCountResponseTimeLessThan100MsCounter.Increment();
            }
            else if (responseTime.TotalMilliseconds < 1000)
            {
                _communicationCountResponseTimeLessThan1_000MsCounter.Increment();
            }
            else if (responseTime.TotalMilliseconds < 10000)
            {
                _communicationCountResponseTimeLessThan10_000MsCounter.Increment();
            }
            else
            {
                _communicationResponseTimeGreaterThan10_000MsCounter.Increment();
            }

            // The context's status defaults to OK, so a request with no recorded status is never a
            // server error. A single request can count both a 5xx and an exception.
            if ((int) context.StatusCode >= 500)
            {
                _communicationServerErrorCounter.Increment();
            }

            if (context.Exception != null)
            {
                _communicationExceptionCounter.Increment();
            }
        }
    }
}
