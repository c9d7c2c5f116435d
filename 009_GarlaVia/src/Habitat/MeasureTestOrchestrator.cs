/*
 * Runs timed measurement tests: each started test receives every event passed to AddEvent while it
 * is in the active list, and when its delay ends it is dropped from the list and its measure is
 * posted to the test server. AddEvent and the delayed continuation can run at the same time, so
 * each read or change of the shared list happens under its lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarlaVia.Mobile;

namespace GarlaVia.Habitat
{
    public class MeasureTestOrchestrator
    {
        private readonly ApiService apiService;
        private readonly List<MeasurePlantTest> tests = new List<MeasurePlantTest>();

        public MeasureTestOrchestrator(ApiService apiService)
        {
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
        }

        /// <summary>
        /// The delay is seconds times 1000 milliseconds; zero ends it at once, and any negative
        /// product other than -1 makes Task.Delay throw.
        /// </summary>
        public Task StartTest(int seconds, string description, string plantHandle, System.Action testEndedCallback)
        {
            var test = new MeasurePlantTest(description, plantHandle);
            lock (tests)
            {
                tests.Add(test);
            }

            // StartTest returns at once and the callback runs later on a pool thread; the task it
            // gives ends with the post, and fails with it.
            return Task.Delay(seconds * 1000)
                .ContinueWith(async _ =>
                {
                    lock (this.tests)
                    {
                        // Removing the test before the post stops later events reaching a measure
                        // that is already being sent.
                        this.tests.Remove(test);
                    }
                    await apiService.PostToTestServer(test.GetMeasure());
                    // The callback runs only when the post succeeds.
                    testEndedCallback?.Invoke();
                }).Unwrap();
        }

        public void AddEvent(MeasureEvent eventData)
        {
            lock (tests)
            {
                foreach (var test in tests)
                {
                    test.AddEvent(eventData);
                }
            }
        }
    }
}
