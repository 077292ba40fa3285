/*
 * Registers the power-check tool and wraps LibreHardwareMonitor to read voltage sensors. The
 * module's static constructor calls LhmLoader.Register before any of its members run. PowerLhm
 * keeps one Computer instance in a static field: Open replaces it, and ReadVoltages refreshes all
 * hardware and gathers every voltage sensor, including those on sub-hardware. Close releases the
 * instance.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace NorneRia
{
    // 전원·파워 점검 도구.
    public class PowerModule : IToolModule
    {
        static PowerModule() { LhmLoader.Register(); }
        public string Title { get { return "전원·파워 점검"; } }
        public string Description { get { return "파워(전원 공급 장치)가 전기를 제대로 공급하는지 점검합니다. 메인보드 전압(12V·5V·3.3V), CPU 부하를 걸었을 때의 전압 강하, 노트북 배터리 수명, 최근 60일 동안 갑자기 꺼진 기록을 모아 쉬운 말로 판정하고 인쇄용 리포트를 만듭니다."; } }
        public Control CreateView() { return new PowerView(this); }
    }

    internal static class PowerLhm
    {
        /// <summary>
        /// Stored as object and cast back inside each method. Null means closed, and ReadVoltages
        /// then returns an empty list.
        /// </summary>
        private static object computer; // Computer
        /// <summary>
        /// Open closes any previous instance first and enables only motherboard and CPU hardware.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Open() { Close(); var c = new Computer { IsMotherboardEnabled = true, IsCpuEnabled = true }; computer = c; c.Open(); }
        /// <summary>
        /// Close clears the field before closing, so a repeated call finds nothing to close.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Close() { var c = computer as Computer; computer = null; if (c != null) c.Close(); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<SensorRow> ReadVoltages()
        {
            var r = new List<SensorRow>();
            var c = computer as Computer; if (c == null) return r;
            // Sensor values are refreshed through the visitor before they are read, so each call
            // returns current readings.
            c.Accept(new LhmUpdateVisitor()); foreach (IHardware h in c.Hardware) Collect(h, r); return r;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Collect(IHardware h, List<SensorRow> rows)
        {
            foreach (ISensor s in h.Sensors)
            {
                // A sensor that throws while being read is skipped instead of ending the scan.
                // Value is copied as read and may be null.
                try { if (s.SensorType != SensorType.Voltage) continue; rows.Add(new SensorRow { Id = s.Identifier.ToString(), Hw = h.Name ?? string.Empty, HwKind = h.HardwareType.ToString(), Type = "Voltage", Name = s.Name ?? string.Empty, Index = s.Index, Value = s.Value }); } catch { }
            }
            foreach (IHardware sh in h.SubHardware) Collect(sh, rows);
        }
    }
}
