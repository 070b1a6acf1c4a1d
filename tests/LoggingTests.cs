/*
 * Checks the Log and LogSys wrappers by running them inside TestSupport.ReadStandardError and
 * matching the captured text against the "date time LEVEL [thread] message" line layout. The tests
 * cover formatted messages with method context, exceptions written line by line, thread names,
 * user attributes, stack traces, the one-time mark on simulated exceptions, and entries logged
 * from two threads at once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Splits the captured text on '\n' and keeps the lines that contain text.
        /// </summary>
        private static string[] LinesWith(string output, string text)
        {
            return output.Split('\n').Where(l => l.Contains(text)).ToArray();
        }

        [Fact]
        public void FormattedMessageCarriesMethodContext()
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            // The message holds a literal "%" next to format arguments. The expected line shows
            // the arguments filled in, the "%" kept as it is, and the method named as namespace,
            // class and method.
            string output = TestSupport.ReadStandardError(() => Log.Warning(method, "Saved {0} of {1}, 50% done", 3, 4));

            Assert.Matches(@"WARNING \[.+\] Backend.Tests.LoggingTests.FormattedMessageCarriesMethodContext: Saved 3 of 4, 50% done", output);
        }

        [Fact]
        public void ExceptionIsLoggedLineByLineWithItsInnerException()
        {
            Exception ex;
            try
            {
                // The exception is really thrown and caught so that it has a stack trace to log.
                throw new InvalidOperationException("Outer failure", new ArgumentException("Inner failure"));
            }
            catch (Exception caught)
            {
                ex = caught;
            }

            string plain = TestSupport.ReadStandardError(() => Log.Exception(ex));
            MethodBase method = MethodBase.GetCurrentMethod();
            string withFunction = TestSupport.ReadStandardError(() => Log.Exception(method, ex));

            foreach (string output in new[] { plain, withFunction })
            {
                // Among the ERROR lines, the header, the outer message, the inner exception header
                // and the inner message each appear exactly once.
                Assert.Single(LinesWith(output, "ERROR"), l => l.EndsWith("Exception ocurred:"));
                Assert.Single(LinesWith(output, "ERROR"), l => l.Contains("  message        : Outer failure"));
                Assert.Single(LinesWith(output, "ERROR"), l => l.Contains("  Inner Exception: "));
                Assert.Single(LinesWith(output, "ERROR"), l => l.Contains("  message        : Inner failure"));
                // Every nonblank line starts with its own date, time, level and "[", so each line
                // of an exception is a separate log entry rather than one multi-line entry.
                Assert.DoesNotContain(output.Split('\n'), l => l.Trim().Length > 0 && !Regex.IsMatch(l, @"^[\d-]+ [\d:.]+ [A-Z]+ \["));
            }
            // Only the overload given the method adds a Function line, with the full method name
            // followed by "()".
            Assert.Empty(LinesWith(plain, "Function"));
            Assert.Single(LinesWith(withFunction, "  Function       : Backend.Tests.LoggingTests.ExceptionIsLoggedLineByLineWithItsInnerException()"));
        }

        [Fact]
        public void VersionIsLogged()
        {
            string output = TestSupport.ReadStandardError(Log.Version);

            Assert.Matches(@"INFO \[.+\] File version [\d.]+, assembly version [\d.]+", output);
        }

        [Fact]
        public void ThreadNameTagsItsMessages()
        {
            string output = TestSupport.ReadStandardError(() =>
            {
                Thread worker = new Thread(() =>
                {
                    // The name is per thread: it tags the worker's message, and the test thread's
                    // later message does not get it.
                    Log.SetThreadName("Worker {0}", 7);
                    Log.Info("From the worker");
                });
                worker.Start();
                worker.Join();
                Log.Info("From the test");
            });

            Assert.Contains("[Worker 7] From the worker", output);
            Assert.DoesNotContain("[Worker 7] From the test", output);
        }

        [Fact]
        public void UserAttributeNeedsAName()
        {
            bool logged = false;
            // Both flags start at the opposite of the expected result, so the assertions prove
            // that each call really assigned a value.
            bool refused = true;
            string output = TestSupport.ReadStandardError(() =>
            {
                logged = LogSys.LogUserAttrAtMsgError("customer", "42", "Order {0} rejected", "A-1");
                // An empty attribute name makes the call return false and write nothing, which is
                // why "A-2" is absent from the output.
                refused = LogSys.LogUserAttrAtMsgError("", "43", "Order {0} rejected", "A-2");
            });

            Assert.True(logged);
            Assert.False(refused);
            Assert.Matches(@"ERROR \[.+\] customer=42: Order A-1 rejected", output);
            Assert.DoesNotContain("A-2", output);
        }

        [Fact]
        public void StackTraceNamesTheCaller()
        {
            string output = TestSupport.ReadStandardError(() => LogSys.StackTrace());

            string[] lines = output.Split('\n');
            int start = Array.FindIndex(lines, l => l.EndsWith(">>> Stack trace started >>>"));
            int caller = Array.FindIndex(lines, l => l.Contains("!Backend.Tests.LoggingTests.StackTraceNamesTheCaller()"));
            int end = Array.FindIndex(lines, l => l.EndsWith("<<< Stack trace finished <<<"));
            // The caller's frame, written after a "!", must fall between the start and end markers
            // of the trace.
            Assert.True(start >= 0 && start < caller && caller < end);
        }

        [Fact]
        public void SimulatedExceptionIsMarkedOnce()
        {
            // LogThrowException marks the current thread as having a simulated exception before it
            // throws.
            Exception ex = Assert.ThrowsAny<Exception>(() => LogSys.LogThrowException(2));

            string simulated = TestSupport.ReadStandardError(() => LogSys.LogException(ex));
            // Logging the same exception a second time on this thread gives the plain header, so
            // the mark applies to one logging only.
            string again = TestSupport.ReadStandardError(() => LogSys.LogException(ex));

            Assert.Contains("ERROR", simulated);
            Assert.Contains("] Simulated Exception ocurred:", simulated);
            Assert.Contains("] Exception ocurred:", again);
        }

        [Fact]
        public void ExceptionsFromTwoThreadsAreLoggedWhole()
        {
            Exception ex = new InvalidOperationException("Whole");
            string output = TestSupport.ReadStandardError(() =>
            {
                Thread[] threads = Enumerable.Range(1, 2).Select(n => new Thread(() =>
                {
                    Log.SetThreadName("Logger {0}", n);
                    for (int i = 0; i < 300; i++)
                    {
                        LogSys.LogException(ex);
                    }
                })).ToArray();
                Array.ForEach(threads, t => t.Start());
                Array.ForEach(threads, t => t.Join());
            });

            // Each entry is five lines: the header, then message, Source, StackTrace and Target Site.
            string[] lines = LinesWith(output, "[Logger ");
            // Two threads times 300 entries times 5 lines each gives 3000 lines.
            Assert.Equal(2 * 300 * 5, lines.Length);
            // Each group of five lines must start with a header and carry one thread's name
            // throughout, so entries from the two threads never interleave.
            for (int i = 0; i < lines.Length; i += 5)
            {
                string thread = Regex.Match(lines[i], @"\[Logger \d\]").Value;
                Assert.EndsWith("Exception ocurred:", lines[i]);
                Assert.All(lines.Skip(i).Take(5), l => Assert.Contains(thread, l));
            }
        }
    }
}
