/*
 * Exception reports go in synchronously through QueueReport and come out asynchronously through
 * TakeReport. ReportDropped signals that a report was dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Exceptions;

public interface IExceptionsFromNLogBuffer
{
    event EventHandler ReportDropped;

    void QueueReport(ExceptionReport report);

    Task<ExceptionReport> TakeReport(CancellationToken cancellationToken = default);
}
