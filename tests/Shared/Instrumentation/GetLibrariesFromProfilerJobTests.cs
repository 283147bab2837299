using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Product.SCA;
using Xunit;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// The background job that asks the profiler's library export which assemblies the application loaded
    /// and hands each one to the assembly tracker.
    /// </summary>
    public class GetLibrariesFromProfilerJobTests
    {
        /// <summary>
        /// The profiler's library export, as the job looks it up through IExportsHelper: it answers with a
        /// BSTR that the caller frees.
        /// </summary>
        private sealed class ProfilerLibraryExport : IExportsHelper
        {
            public string ExportName { get; private set; }
            public int Calls { get; private set; }

            public T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate
            {
                ExportName = methodName;
                return (T)Delegate.CreateDelegate(typeof(T), this, nameof(GetLibraryInfo));
            }

            private IntPtr GetLibraryInfo(string appDomainName)
            {
                Calls++;
                return Marshal.StringToBSTR(
                    "<Assemblies><Assembly Id=\"7\" Name=\"Lib, Version=1.2.0.0\" AppDomainName=\"" + appDomainName + "\">" +
                    "<Version>1.2.0.0</Version><TotalClasses>40</TotalClasses><UsedClasses><c>Lib.A</c><c>Lib.B</c></UsedClasses>" +
                    "<Modules><Module Id=\"70\" Path=\"/app/bin/Lib.dll\" /></Modules></Assembly>" +
                    "<Assembly Id=\"x\" Name=\"Other\" /></Assemblies>");
            }
        }

        private sealed class RecordingAssemblyTracker : IAssemblyTracker
        {
            public readonly List<AssemblyUpdateAssembly> Updates = new List<AssemblyUpdateAssembly>();

            public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate) => Updates.Add(assemblyUpdate);

            public List<LibraryDTM> GetAppUpdateRecords() => throw new NotSupportedException();
            public List<LibraryUsageObservationDTM> GetLibraryUsageObservations(DateTime fromDate) => throw new NotSupportedException();
            public List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(DateTime fromDate) => throw new NotSupportedException();
            public DateTime TimeLastAppUpdateSent => throw new NotSupportedException();
            public DateTime LastFoundAssemblyTime { get; set; }
            public void MarkAppUpdateSent() => throw new NotSupportedException();
        }

        private static readonly IRuntimeUtil Runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());

        private static GetLibrariesFromProfilerJob Job(bool assessEnabled, ProfilerLibraryExport export, IAssemblyTracker tracker) =>
            new GetLibrariesFromProfilerJob(new TestConfiguration(new Dictionary<string, object> { ["assess.enable"] = assessEnabled }),
                Runtime, export, new PolicyTests.FixedProfilerPath(), tracker);

        [Fact]
        public void Process_HandsEachLibraryTheProfilerReportsToTheAssemblyTracker()
        {
            var export = new ProfilerLibraryExport();
            var tracker = new RecordingAssemblyTracker();

            Job(true, export, tracker).Process(CancellationToken.None, null).Wait();

            Assert.Equal(Runtime.NetFramework ? "ClrGetLibraryInfo" : "CoreClrGetLibraryInfo", export.ExportName);
            Assert.Equal(2, tracker.Updates.Count);
            var library = tracker.Updates[0];
            Assert.Equal(7UL, library.Id);
            Assert.Equal("1.2.0.0", library.Version);
            Assert.Equal(new[] { "Lib.A", "Lib.B" }, library.UsedClasses);
            Assert.Equal("/app/bin/Lib.dll", Assert.Single(library.Modules).Path);
            Assert.Equal(0UL, tracker.Updates[1].Id);
        }

        [Fact]
        public void Process_WithAssessAndInventoryOff_NeitherBindsNorCallsTheExport()
        {
            var export = new ProfilerLibraryExport();
            var tracker = new RecordingAssemblyTracker();

            Job(false, export, tracker).Process(CancellationToken.None, null).Wait();

            Assert.Null(export.ExportName);
            Assert.Equal(0, export.Calls);
            Assert.Empty(tracker.Updates);
        }
    }
}
