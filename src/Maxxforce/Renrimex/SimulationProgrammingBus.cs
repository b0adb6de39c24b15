/*
 * Adapts an offline ECM bus to the programming-bus interface for simulated runs. Clock, session
 * time, module, send, receive, traffic control, traffic waits and memory verification pass
 * straight through to the wrapped bus. IsLive is always false. Prepare, BeginExchange, Delay,
 * Report and BeforeErase do nothing.
 */
using System;
namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class SimulationProgrammingBus : IProgrammingBus {
        private readonly OfflineEcmBus bus;
        internal SimulationProgrammingBus(OfflineEcmBus b) { bus = b; }
        public long Now { get { return bus.Now; } }
        public DateTime SessionLocalTime { get { return bus.SessionLocalTime; } }
        public string Module { get { return bus.Module; } }
        public string ScenarioName { get { return bus.Scenario.ToString(); } }
        public bool IsLive { get { return false; } }
        public void Prepare(FlashImage image) { }
        public void BeginExchange() { }
        /// <summary>
        /// Returns at once without sleeping, so a simulated run never waits in real time between
        /// steps.
        /// </summary>
        public void Delay(int ms) { }
        public void Send(TpPacket p) { bus.Send(p); }
        public TpPacket Receive(int t) { return bus.Receive(t); }
        public void BeginTrafficControl() { bus.BeginTrafficControl(); }
        public void EndTrafficControl() { bus.EndTrafficControl(); }
        public bool WaitForEcmTraffic(int t) { return bus.WaitForEcmTraffic(t); }
        public int VerifyMemory(FlashImage i) { return bus.VerifyMemory(i); }
        public void Report(string k, string d, int n) { }
        public void BeforeErase() { }
    }
}
