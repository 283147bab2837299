/*
 * Records metrics for outbound communication requests. StartRequest increments the request count
 * and returns a context built with the shared clock. StopRequest measures elapsed time from that
 * context's start and adds it to a running millisecond total. It then increments exactly one of
 * four latency buckets and counts server errors and captured exceptions from the same context.
 * Each StartRequest must be paired with a StopRequest on the returned context, because only the
 * stop side records timing and outcomes.
 */
using System;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    public class CommunicationMetricTracker : ICommunicationMetricTracker
    {
        private readonly CommunicationRequestCounter _communicationRequestCounter;
        private readonly CommunicationRequestTotalTimeCounter _communicationRequestTotalTimeCounter;
        private readonly CommunicationServerErrorCounter _communicationServerErrorCounter;
        private readonly CommunicationResponseTimeLessThan100MsCounter _communicationCountResponseTimeLessThan100MsCounter;
        private readonly CommunicationResponseTimeLessThan1_000MsCounter _communicationCountResponseTimeLessThan1_000MsCounter;
        private readonly CommunicationResponseTimeLessThan10_000MsCounter _communicationCountResponseTimeLessThan10_000MsCounter;
        private readonly CommunicationResponseTimeGreaterThan10_000MsCounter _communicationResponseTimeGreaterThan10_000MsCounter;
        private readonly CommunicationExceptionCounter _communicationExceptionCounter;
        /// <summary>
        /// The same clock is given to each context and read again in StopRequest, so both ends of a
        /// measurement come from one time source.
        /// </summary>
        private readonly IClockWrap _clockWrap;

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
            _communicationCountResponseTimeLessThan10_000MsCounter = communicationCountResponseTimeLessThan10_000MsCounter;
            _communicationResponseTimeGreaterThan10_000MsCounter = communicationResponseTimeGreaterThan10_000MsCounter;
            _communicationExceptionCounter = communicationExceptionCounter;
        }

        public IRequestMetricContext StartRequest()
        {
            // Counted at start, so a request that never reaches StopRequest still counts as a
            // request but adds nothing to the total or any bucket.
            _communicationRequestCounter.Increment();
            return new RequestMetricContext(_clockWrap);
        }

        public void StopRequest(IRequestMetricContext context)
        {
            var runTime = _clockWrap.Now() - context.StartTime;

            // The cast truncates fractional milliseconds: 250.9 ms adds 250 to the total.
            _communicationRequestTotalTimeCounter.Increment((long) runTime.TotalMilliseconds);
            // Each bound is an exclusive upper limit, checked in ascending order. So 99.9 ms lands
            // in the under-100 bucket, exactly 100 ms in the under-1,000 bucket, and 10,000 ms or
            // more in the last bucket.
            if (runTime.TotalMilliseconds < 100)
            {
                _communicationCountResponseTimeLessThan100MsCounter.Increment();
            }
            else if (runTime.TotalMilliseconds < 1000)
            {
                _communicationCountResponseTimeLessThan1_000MsCounter.Increment();
            }
            else if (runTime.TotalMilliseconds < 10000)
            {
                _communicationCountResponseTimeLessThan10_000MsCounter.Increment();
            }
            else
            {
                _communicationResponseTimeGreaterThan10_000MsCounter.Increment();
            }
            
            // The status is compared as an integer, so 500 and every higher code count as server
            // errors. This check is independent of the exception check below, so one request can
            // increment both counters.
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
