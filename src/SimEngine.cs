/*
 * Drives simulated PLC values. An outside caller invokes Tick once per scan. After Start, each
 * enabled rule whose IntervalMs has elapsed since its LastRun gets a value from Compute, and
 * PlcMemory.Write stores it at the rule's parsed address. The written value, any error and the
 * write count are kept on the rule for display. SetRules swaps in a whole list, and Tick reads the
 * list reference once per pass, so a swap made mid-pass takes effect on the next pass.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // 后台仿真引擎:按规则周期更新 PLC 变量,一次构造全程复用
    public sealed class SimEngine : IDisposable
    {
        private readonly PlcMemory _memory;
        /// <summary>
        /// Asked on every write rather than once, so a change to the string-header setting applies
        /// from the next due rule; a null delegate means the header is used.
        /// </summary>
        private readonly Func<bool> _useS7StringHeader;
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private volatile bool _running;
        /// <summary>
        /// Time origin for the Sine phase; each Start resets it, so the wave restarts from the
        /// midpoint between Min and Max.
        /// </summary>
        private DateTime _startedAt;
        private List<SimRule> _rules = new List<SimRule>();

        public SimEngine(PlcMemory memory, Func<bool> useS7StringHeader)
        {
            _memory = memory;
            _useS7StringHeader = useS7StringHeader ?? (() => true);
        }

        public bool IsRunning { get { return _running; } }
        public DateTime StartedAt { get { return _startedAt; } }

        // 规则集来自内存,直接替换引用;Tick 内按引用快照
        public void SetRules(List<SimRule> rules)
        {
            _rules = rules != null ? rules : new List<SimRule>();
        }
        public List<SimRule> GetRules() { return _rules; }

        public void Start()
        {
            _startedAt = DateTime.Now;
            _running = true;
        }

        public void Stop() { _running = false; }

        public void Dispose() { }

        // 执行一轮(一次扫描)
        public void Tick()
        {
            if (!_running) return;
            DateTime now = DateTime.Now;
            List<SimRule> rules = _rules;
            for (int i = 0; i < rules.Count; i++)
            {
                SimRule rule = rules[i];
                if (!rule.Enabled) continue;
                double elapsedMs = (now - rule.LastRun).TotalMilliseconds;
                if (elapsedMs < rule.IntervalMs) continue;
                // Stamped before the write, so a rule that throws still waits a full interval
                // before it tries again; a fresh rule's LastRun of MinValue makes it due on the
                // first pass.
                rule.LastRun = now;
                try
                {
                    double value = Compute(rule, now);
                    S7Address addr = rule.Parsed;
                    rule.LastValue = _memory.Write(addr, rule.DataType, rule, value, _useS7StringHeader());
                    rule.Error = null;
                    rule.WriteCount++;
                }
                catch (SystemException ex) { rule.Error = ex.Message; }
            }
        }

        private double Compute(SimRule rule, DateTime now)
        {
            switch (rule.Kind)
            {
                case SimRuleKind.Fixed:
                    return rule.FixedValue;
                case SimRuleKind.Random:
                    double lower = Math.Min(rule.Min, rule.Max), upper = Math.Max(rule.Min, rule.Max);
                    double raw = lower + _random.NextDouble() * (upper - lower);
                    return PlcMemory.IsIntegerType(rule.DataType) ? Math.Round(raw)
                        : Math.Round(raw, 2);
                case SimRuleKind.Sine:
                    // PeriodSeconds below 0.1 is raised to 0.1 to keep the divisor positive.
                    // Example: Min 0, Max 100 and a 10 s period, 2.5 s after Start, give a sine of
                    // 1 and a value of 100.
                    double sine = Math.Sin((now - _startedAt).TotalSeconds * 2 * Math.PI / Math.Max(0.1, rule.PeriodSeconds));
                    double value = (Math.Min(rule.Min, rule.Max)
                        + (Math.Max(rule.Min, rule.Max) - Math.Min(rule.Min, rule.Max)) * (sine + 1) / 2);
                    return PlcMemory.IsIntegerType(rule.DataType) ? Math.Round(value)
                        : Math.Round(value, 2);
                case SimRuleKind.Ramp:
                    // For integer types the sum is rounded half up. Current 3 with Step 1.4 gives
                    // Floor(4.9) = 4. Current carries over between ticks and stops at Max.
                    rule.Current = Math.Min(rule.Max, PlcMemory.IsIntegerType(rule.DataType)
                        ? Math.Floor((rule.Current + rule.Step + 0.5)) : rule.Current + rule.Step);
                    return rule.Current;
                default:
                    return 0;
            }
        }
    }
}
