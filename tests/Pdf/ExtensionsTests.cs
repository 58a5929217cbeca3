/*
 * Checks that ClearEventInvocations removes the handlers of an event kept in a Component's Events
 * list from one instance only, and that handlers added afterwards still run.
 */
using System;
using System.ComponentModel;
using PDFSigningApp.Classes;
using Xunit;

namespace RealEstatePOS.Tests.Pdf
{
    /// <summary>Clearing an event that is kept under an EVENT_ key in the component's own list.</summary>
    public class ExtensionsTests
    {
        private class Pad : Component
        {
            /// <summary>
            /// All Pads share one static key, but each instance keeps its own Events list, so
            /// clearing one Pad must leave the other's handler in place.
            /// </summary>
            private static object EVENT_SIGNED = new object();

            public event EventHandler Signed
            {
                add => Events.AddHandler(EVENT_SIGNED, value);
                remove => Events.RemoveHandler(EVENT_SIGNED, value);
            }

            public void Sign() => (Events[EVENT_SIGNED] as EventHandler)?.Invoke(this, EventArgs.Empty);
        }

        [Fact]
        public void Clearing_an_event_kept_under_a_key_removes_its_handlers_from_that_object_alone()
        {
            Pad cleared = new Pad(), other = new Pad();
            int raised = 0;
            cleared.Signed += (s, e) => raised += 1;
            other.Signed += (s, e) => raised += 10;

            cleared.ClearEventInvocations("Signed");
            cleared.Sign();
            other.Sign();
            cleared.Signed += (s, e) => raised += 100;
            cleared.Sign();

            // Trace: the cleared Pad adds 0, the other adds 10, then the handler added after
            // clearing adds 100, giving 110.
            Assert.Equal(110, raised);
        }
    }
}
