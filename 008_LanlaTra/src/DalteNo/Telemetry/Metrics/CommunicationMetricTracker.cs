using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Metrics
{
    public class CommunicationMetricTracker : ICommunicationMetricTracker
    {
        private readonly IDateTimeWrap _dateTimeWrap;
        private readonly CommunicationRequestCounter _communicationRequestCounter;
        private readonly CommunicationRequestTotalTimeCounter _communicationRequestTotalTimeCounter;
        private readonly CommunicationServerErrorCounter _communicationServerErrorCounter;
        private readonly CommunicationResponseTimeLessThan100MsCounter _communicationCountResponseTimeLessThan100MsCounter;
        private readonly CommunicationResponseTimeLessThan1_000MsCounter _communicationCountResponseTimeLessThan1_000MsCounter;
        private readonly CommunicationResponseTimeLessThan10_000MsCounter _communicationCountResponseTimeLessThan10_000MsCounter;
        private readonly CommunicationResponseTimeGreaterThan10_000MsCounter _communicationResponseTimeGreaterThan10_000MsCounter;
        private readonly CommunicationExceptionCounter _communicationExceptionCounter;

        public CommunicationMetricTracker(IDateTimeWrap dateTimeWrap, CommunicationRequestCounter communicationRequestCounter, CommunicationRequestTotalTimeCounter communicationRequestTotalTimeCounter, CommunicationServerErrorCounter communicationServerErrorCounter, CommunicationResponseTimeLessThan100MsCounter communicationCountResponseTimeLessThan100MsCounter, CommunicationResponseTimeLessThan1_000MsCounter communicationCountResponseTimeLessThan1_000MsCounter, CommunicationResponseTimeLessThan10_000MsCounter communicationCountResponseTimeLessThan10_000MsCounter, CommunicationResponseTimeGreaterThan10_000MsCounter communicationResponseTimeGreaterThan10_000MsCounter, CommunicationExceptionCounter communicationExceptionCounter)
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

        public IRequestMetricContext StartRequest()
        {
            _communicationRequestCounter.Increment();
            return new RequestMetricContext(_dateTimeWrap);
        }

        public void StopRequest(IRequestMetricContext context)
        {
            var elapsed = _dateTimeWrap.Now - context.StartTime;
            
            _communicationRequestTotalTimeCounter.Increment((long)elapsed.TotalMilliseconds);

            if (elapsed.TotalMilliseconds < 100)
            {
                _communicationCountResponseTimeLessThan100MsCounter.Increment();
            }
            else if (elapsed.TotalMilliseconds < 1000)
            {
                _communicationCountResponseTimeLessThan1_000MsCounter.Increment();
            }
            else if (elapsed.TotalMilliseconds < 10000)
            {
                _communicationCountResponseTimeLessThan10_000MsCounter.Increment();
            }
            else 
            {
                _communicationResponseTimeGreaterThan10_000MsCounter.Increment();
            }

            if ((int)context.StatusCode >= 500)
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
