using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LibreHardwareMonitor.Hardware;

namespace NorneRia
{
    /// <summary>센서 한 개의 읽기 결과.</summary>
    internal class SensorRow
    {
        public string Id;       // 센서 식별자
        public string Hw;       // 부품 이름
        public string HwKind;   // 부품 종류(사람이 읽는 이름)
        public string Type;     // 센서 종류(Temperature/Power/Load/Fan/Voltage/Clock/...)
        public string Name;     // 센서 이름
        public int HwIndex;     // 부품 순번
        public int Index;       // 센서 순번
        public bool Hidden;     // 기본 숨김 항목인지
        public float? Value;    // 읽기 값(없으면 null — 지원하지 않는 센서)
    }

    /// <summary>LibreHardwareMonitor 접근을 한 곳으로 모은다.
    /// [MethodImpl(NoInlining)]은 메서드 본문의 LHM 타입 참조를 첫 호출 때까지 미루어,
    /// LhmLoader의 어셈블리 분석 이벤트가 걸린 뒤에만 센서 어셈블리가 로드되게 한다.</summary>
    internal static class LhmBridge
    {
        static object computer; // LibreHardwareMonitor.Hardware.Computer(로드 전에도 참조할 수 있게 object로 보관)

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open() // 닫은 뒤 다시 열 수 있다
        {
            Close(); // 다시 열기 직전에 닫는다
            var c = new Computer
            {
                IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true,
                IsMemoryEnabled = true, IsStorageEnabled = true, IsBatteryEnabled = true,
                IsControllerEnabled = false, IsPsuEnabled = false, IsNetworkEnabled = false,
                IsPowerMonitorEnabled = false
            };
            // The field is set before c.Open(), so if Open throws, a later Close still reaches and
            // closes this instance.
            computer = c;
            c.Open();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Close()
        {
            var c = computer as Computer;
            // The field is cleared before c.Close(), so even if Close throws, Read returns an
            // empty list.
            computer = null;
            if (c != null) c.Close();
        }

        /// <summary>센서를 전수 수집해(부품 순번은 깊이 우선으로 매긴다) 돌려준다.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<SensorRow> Read()
        {
            var sensors = new List<SensorRow>();
            var c = computer as Computer;
            if (c == null) return sensors; // 열려 있지 않으면 빈 목록
            // Values are read after this update; without it, rows would carry whatever the sensors
            // held from the previous call.
            c.Accept(new LhmUpdateVisitor()); // 각 부품을 갱신한다
            // For example, a CPU gets 0, a motherboard 1, its SuperIO sub-part 2, and a GPU after
            // them 3.
            int hi = 0; // 부품 순번(최상위·하위 구분 없이 전역 증가)
            foreach (IHardware h in c.Hardware) Collect(h, sensors, ref hi);
            return sensors;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Collect(IHardware h, List<SensorRow> rows, ref int hi)
        {
            // The index is taken before recursing, so a part always numbers lower than its
            // sub-parts.
            int myIndex = hi++;
            string kind = KindName(h.HardwareType.ToString());
            foreach (ISensor s in h.Sensors)
            {
                // A sensor that throws drops only its own row; the rest of the part's sensors are
                // still added.
                try
                {
                    // Null part and sensor names become empty strings. Value stays null when the
                    // sensor has no reading.
                    rows.Add(new SensorRow
                    {
                        Id = s.Identifier.ToString(), Hw = h.Name ?? string.Empty,
                        HwKind = kind, HwIndex = myIndex,
                        Type = s.SensorType.ToString(), Name = s.Name ?? string.Empty,
                        Index = s.Index, Hidden = s.IsDefaultHidden, Value = s.Value
                    });
                }
                catch { }
            }
            foreach (IHardware sub in h.SubHardware) Collect(sub, rows, ref hi);
        }

        // 부품 종류를 사람이 읽는 이름으로 바꾼다.
        // 미지의 종류는 이름 그대로 쓴다.
        static string KindName(string t)
        {
            switch (t)
            {
                case "Cpu": return "CPU";
                case "Motherboard": return "메인보드";
                case "SuperIO": return "메인보드 센서칩";
                case "EmbeddedController": return "메인보드 EC";
                case "Memory": return "메모리";
                // All three GPU types share one label; HwIndex still tells cards apart.
                case "GpuNvidia": case "GpuAmd": case "GpuIntel": return "그래픽카드";
                case "Storage": return "저장장치";
                case "Battery": return "배터리";
                case "Cooler": return "쿨러";
                case "Psu": return "파워";
                default: return t;
            }
        }
    }

    /// <summary>각 부품과 하위 부품을 갱신하는 방문자.</summary>
    internal class LhmUpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            // Traverse visits only the top-level parts; VisitHardware handles sub-parts itself,
            // after their parent.
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            try
            {
                hardware.Update();
            }
            catch
            {
                // 한 부품의 갱신 실패가 전체 스캔을 멈추지 않게 한다
            }

            // Sub-parts are still updated when the parent's Update has thrown.
            foreach (IHardware subHardware in hardware.SubHardware)
                subHardware.Accept(this);
        }

        public void VisitSensor(ISensor sensor)
        {
            // 별도 동작 없음
        }

        public void VisitParameter(IParameter parameter)
        {
            // 별도 동작 없음
        }
    }
}
