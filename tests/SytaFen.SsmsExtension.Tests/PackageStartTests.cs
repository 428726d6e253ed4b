/*
 * One test checks that PackageInitializationCoordinator runs its steps in the given order. A step
 * that throws is reported through the callback with a code and the exception, and the steps after
 * it still run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SytaFen.SsmsExtension.Reliability;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class PackageStartTests
    {
        [Fact]
        public async Task FailingStepIsRecordedAndLaterStepsStillRun()
        {
            var recorded = new List<string>();
            var ran = new List<int>();
            // The callback records "code:message", so the recorded list can be compared as
            // strings.
            var coordinator = new PackageInitializationCoordinator((code, exception) => recorded.Add(code + ":" + exception.Message));

            await coordinator.InitializeAsync(
                () => { ran.Add(1); return Task.CompletedTask; },
                () => throw new InvalidOperationException("menu service unavailable"),
                async () => { await Task.Yield(); ran.Add(3); });

            Assert.Equal(new[] { 1, 3 }, ran);
            Assert.Equal(new[] { "SA-RLY-PKG-001:menu service unavailable" }, recorded);
        }
    }
}
