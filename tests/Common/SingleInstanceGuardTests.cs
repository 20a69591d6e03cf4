/*
 * Registers guards under a shared name to check that only one holds it at a time and that
 * disposing releases it.
 */
namespace Tobii.EyeX.Configuration.Tests.Common
{
    using System;
    using System.Threading;
    using Tobii.EyeX.Configuration.Common;
    using Xunit;

    /// <summary>
    /// The start: a second copy of the program signals the first one and does not run.
    /// </summary>
    public class SingleInstanceGuardTests
    {
        [Fact]
        public void A_second_registration_fails_and_signals_the_first()
        {
            // A fresh GUID per case keeps these guards apart from other runs and from each other.
            var name = Guid.NewGuid().ToString();
            using (var signalled = new ManualResetEventSlim())
            using (var first = new SingleInstanceGuard(name))
            {
                // Subscribed before registering, so a signal from the second guard cannot be
                // missed.
                first.ExistingInstanceWasSignaledFromAnotherProcess += (s, e) => signalled.Set();
                Assert.True(first.TryRegisterNewInstance());

                using (var second = new SingleInstanceGuard(name))
                {
                    Assert.False(second.TryRegisterNewInstance());
                }

                // The signal may arrive on another thread after the second guard is already
                // disposed, so the test waits up to five seconds for it.
                Assert.True(signalled.Wait(TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void The_name_is_free_again_once_the_first_is_disposed()
        {
            var name = Guid.NewGuid().ToString();
            using (var first = new SingleInstanceGuard(name))
            {
                Assert.True(first.TryRegisterNewInstance());
            }

            // Registration succeeds because disposing the first guard released the name.
            using (var next = new SingleInstanceGuard(name))
            {
                Assert.True(next.TryRegisterNewInstance());
            }
        }
    }
}
