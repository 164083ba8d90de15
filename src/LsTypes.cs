/*
 * Static lookup tables and classifiers for the simulator's ladder boxes: they decide whether a
 * type or command name is a box, timer, counter, edge, compare, math or net box, and whether it is
 * implemented. They also supply the menu group, input-slot labels and display text for each box.
 * Suffixed names (versioned MUX, labelled or versioned DL_ names) are first reduced by
 * NormalizeBoxCmd, and most lookups key on that base name. Further helpers map comparison data
 * types and parse operands as TRUE/FALSE, radix literals or invariant-culture decimals. The only
 * shared state is the readonly arrays, so calls need no order, though several methods dereference
 * their argument and need a non-null string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace zenrelin.S7Simulator
{
    // 梯形图的形状分类：功能盒/缩放块/转换卡/比较卡
    internal static class LsTypes
    {
        /// <summary>
        /// The master list of box command names. IsBoxCmd tests membership here, and BoxCmdsOf
        /// builds its group menus only from this array, so a name missing here never appears in any
        /// group menu.
        /// </summary>
        public static readonly string[] BoxCmds = { "RESET", "SET", "RSTD", "SETD", "INC", "DEC", "++", "--", "R_TRIG", "F_TRIG", "RTO", "DEBOUNCE", "LIMIT", "MUX", "MUX_LREAL", "MUX_REAL", "MUX_DINT", "MUX_INT", "SEL", "SEL_LREAL", "SEL_REAL", "SEL_DINT", "SEL_INT", "SIND_EQ", "RIND_EQ", "UIND_EQ", "SHR", "SHL", "ROR", "ROL", "NEG", "INV", "COS", "SIN", "TAN", "ACOS", "ASIN", "ATAN", "LN", "LOG", "EXP", "FRAC", "ABS", "ABS_INT", "ABS_DINT", "ABS_LREAL", "ABS_REAL", "SER", "WSTR", "RSTR", "STR", "VAL", "AS_UINT" };
        /// <summary>
        /// These names are implemented and mapped to a group elsewhere, but BoxCmdsOf removes them
        /// from the 选择功能名 list.
        /// </summary>
        public static readonly string[] MenuHiddenBoxCmds = { "MUX9", "SEL9" };
        public static readonly string[] SmartBoxes = { "AS_UINT", "VAL", "STR", "SER", "SUB_STR", "RSTR", "WSTR", "RD_REAL", "RD_DINT", "RD_LREAL", "LINTTOREAL", "LINTTODINT", "BOOL_TO", "ADD_TIME", "SUB_TIME", "ADD_STIME", "SUB_STIME", "ADD_LTIME", "SUB_LTIME", "ADD_TOD", "SUB_TOD", "ADD_LTOD", "SUB_LTOD", "ADD", "SUB", "MUL", "DIV", "SUB_LREAL", "ADD_LREAL", "MUL_LREAL", "DIV_LREAL", "MOD", "MOD_LWORD", "MOD_LINT", "MOD_LREAL", "MAX", "MIN", "LIMIT", "MUX", "MUX_LREAL", "MUX_REAL", "MUX_DINT", "MUX_INT", "SEL", "SEL_LREAL", "SEL_REAL", "SEL_DINT", "SEL_INT" };
        /// <summary>
        /// Group labels for the menus; BoxCmdsOf keeps a command when BoxGroupOf returns exactly
        /// the label asked for.
        /// </summary>
        public static readonly string[] BoxGroups = { "输入输出", "沿标志", "计时计数", "曲线", "类型转换", "算术运算", "三角函数", "比较", "字符串", "位移", "逻辑运算", "数据块", "数据块2", "数据块3", "导航" };
        /// <summary>
        /// Each entry is a base name, an underscore and a label. NormalizeBoxCmd cuts at the second
        /// underscore, so "DL_DDP_日期+时间" becomes "DL_DDP", and every entry reduces to one of the
        /// DL_ cases in BoxImplemented.
        /// </summary>
        public static readonly string[] NetBoxes = { "DL_DERE_位置", "DL_DTS_位置", "DL_DLD_载入", "DL_DTP_功能段名", "DL_DDT_日期时间", "DL_DDP_日期+时间", "DL_DTI_时间间隔", "DL_DST_起止时间", "DL_EII_输入项", "DL_EOV_输出选择", "DL_RCP_测量", "DL_QSCD_象限选择码", "DL_DCP_调节", "DL_AFP_刃口半径补偿", "DL_ECON_代码转换", "DL_STW_控制字", "DL_ZSW_状态字", "DL_SPP_设定值预处理", "DL_MTP_监测时间", "DL_CAND_比较句柄", "DL_CPP_工艺数据预处理" };
        /// <summary>
        /// Each inner array holds exactly two names; a name may appear in both slots.
        /// </summary>
        public static readonly string[][] ConvPresets = {
            new string[] { "TORURAD", "RADTOUR" },
            new string[] { "RADTOUR", "TORURAD" },
            new string[] { "TORURAD", "ASSIGN_ACTUAL_P_TO_ACTUAL_R" },
            new string[] { "RADTOUR", "ASSIGN_ACTUAL_P_TO_ACTUAL_R" },
            new string[] { "ASSIGN_ACTUAL_P_TO_ACTUAL_R", "TORURAD" },
            new string[] { "ASSIGN_ACTUAL_P_TO_ACTUAL_R", "RADTOUR" },
            new string[] { "TORURAD", "TORURAD" },
            new string[] { "RADTOUR", "RADTOUR" },
        };
        /// <summary>
        /// Operand kinds; IsItem tests membership and Name gives their labels.
        /// </summary>
        public static readonly string[] Items = { "placeholder", "boolean_param_or_symbol", "symbol", "real_math", "S7_var_aux", "S7_var_math", "S7_var" };
        /// <summary>
        /// Output kinds; IsOutput tests membership and Name gives their labels.
        /// </summary>
        public static readonly string[] Outputs = { "boolean_symbol", "S7_symbol_aux", "S7_symbol_math_res", "S7_symbol_aux_res", "S7_symbol_math_aux_res", "S7_symbol_aux_res_D", "S7_symbol_inds" };
        public static readonly string[] CmpOps = { "CMP_EQ", "CMP_GE", "CMP_LE", "CMP_LT", "CMP_GT", "CMP_NE" };
        /// <summary>
        /// These four values are the only results NormalizeCmpDt can return.
        /// </summary>
        public static readonly string[] CmpDts = { "DT_INT", "DT_DINT", "DT_REAL", "DT_LREAL" };

        /// <summary>
        /// Listed names match directly, and any other DL_ name matches only with a version tail,
        /// e.g. "DL_DERE_V14". A null cmd reaches StartsWith and throws.
        /// </summary>
        public static bool IsNetBox(string cmd) { return Array.IndexOf(NetBoxes, cmd) >= 0 || (cmd.StartsWith("DL_") && IsVersionTail(cmd, "DL_")); }
        // "_2025-02-26-*" / "_V14*"
        static bool IsVersionTail(string t, string prefix)
        {
            // Only the text after the prefix is examined; for "MUX_V14" with prefix "MUX" that is
            // "_V14".
            string rest = t.Substring(prefix.Length);
            // Only the first underscore counts, so for "DL_DERE_V14" the rest is "DERE_V14" and
            // the tail becomes "V14".
            int i = rest.IndexOf('_');
            // A name with no underscore after the prefix, such as "MUX9", has no tail and is never
            // versioned.
            if (i < 0) return false;
            string v = rest.Substring(i + 1);
            // Two tail shapes pass: exactly ten characters with '-' at index 4 and 7, or 'V'/'v'
            // followed by a digit. "MUX_LREAL" has tail "LREAL" and fails, so typed MUX variants
            // are not taken as versions.
            return (v.Length == 10 && v[4] == '-' && v[7] == '-') || (v.Length >= 2 && (v[0] == 'V' || v[0] == 'v') && char.IsDigit(v[1]));
        }
        /// <summary>
        /// A MUX name needs more than three characters plus a version tail, so "MUX_V14" counts,
        /// while plain "MUX" counts only through the list.
        /// </summary>
        public static bool IsBoxCmd(string cmd) { return Array.IndexOf(BoxCmds, cmd) >= 0 || (cmd.StartsWith("MUX") && cmd.Length > 3 && IsVersionTail(cmd, "MUX")) || IsNetBox(cmd); }
        /// <summary>
        /// Versioned MUX loses everything from its first underscore ("MUX_V14" → "MUX"). A labelled
        /// net box keeps text up to the underscore found from index 3 ("DL_STW_控制字" → "DL_STW"). A
        /// versioned DL_ name and any other name come back unchanged.
        /// </summary>
        public static string NormalizeBoxCmd(string cmd) { return cmd.StartsWith("MUX") && cmd.Length > 3 && IsVersionTail(cmd, "MUX") ? cmd.Substring(0, cmd.IndexOf('_')) : IsNetBox(cmd) && !IsVersionTail(cmd, "DL_") ? cmd.Substring(0, cmd.IndexOf('_', 3)) : cmd; }
        // V14 把 R_TRIG/F_TRIG 改名为 SIND_EQ/UIND_EQ(功能全同)，旧图纸回填时按新名走
        public static string AliasEdgeBox(string cmd) { return cmd == "R_TRIG_V14" || cmd.StartsWith("R_TRIG_") ? "SIND_EQ" : cmd == "F_TRIG_V14" || cmd.StartsWith("F_TRIG_") ? "UIND_EQ" : cmd; }
        /// <summary>
        /// The name is normalized before the lookup, so a versioned MUX never counts, and LIMIT is
        /// grouped with the edge boxes. A new array is built on every call.
        /// </summary>
        public static bool IsEdgeBoxCmd(string cmd) { return Array.IndexOf(new[] { "SIND_EQ", "RIND_EQ", "UIND_EQ", "R_TRIG", "F_TRIG", "RTO", "DEBOUNCE", "LIMIT" }, NormalizeBoxCmd(cmd)) >= 0; }
        /// <summary>
        /// The four SPL variants collapse to "SPL"; any other value, null included, passes through
        /// unchanged.
        /// </summary>
        public static string CleanTypeName(string t) { return t == "SPL_M2M" || t == "SPL_P" || t == "SPL_HT" || t == "SPL_P_C" ? "SPL" : t; }
        /// <summary>
        /// Joins the two names with an arrow, e.g. ("TORURAD", "RADTOUR") gives "TORURAD→RADTOUR".
        /// </summary>
        public static string ConvLabel(string src, string dst) { return src + "→" + dst; }
        // 从算术文字里猜数值类型(INT盒子只会用 INT/DINT/WORD/DWORD，REAL盒子只会 REAL/LREAL)
        public static string TypeFamily(string t) { return t == "INT" || t == "DINT" || t == "WORD" || t == "DWORD" ? "INT" : t == "REAL" || t == "LREAL" ? "REAL" : null; }
        /// <summary>
        /// Both word and symbol spellings count, so "++" and "INC" are treated alike.
        /// </summary>
        public static bool IsIncDec(string cmd) { return cmd == "INC" || cmd == "DEC" || cmd == "++" || cmd == "--"; }
        public static bool BoxImplemented(string cmd)
        {
            // Normalizing first lets "DL_EII_输入项" match "DL_EII" and "MUX_V14" match "MUX". Some
            // BoxCmds names, such as "ATAN", "ABS" and "INC", have no case here and return false.
            switch (NormalizeBoxCmd(cmd))
            {
                case "DL_DERE": case "DL_DTS": case "DL_DLD": case "DL_DTP": case "DL_DDT": case "DL_DDP": case "DL_DTI": case "DL_DST": case "DL_EII": case "DL_EOV": case "DL_RCP": case "DL_QSCD": case "DL_DCP": case "DL_AFP": case "DL_ECON": case "DL_STW": case "DL_ZSW": case "DL_SPP": case "DL_MTP": case "DL_CAND": case "DL_CPP":
                // Many names here, such as the integer conversions, counters and LEFT/MID/FIND,
                // are not in BoxCmds, so they are implemented without appearing in BoxCmdsOf
                // menus.
                case "AS_UINT": case "VAL": case "STR": case "SER": case "SUB_STR": case "RSTR": case "WSTR": case "ADD_TIME": case "SUB_TIME": case "ADD_STIME": case "SUB_STIME": case "ADD_LTIME": case "SUB_LTIME": case "ADD_TOD": case "SUB_TOD": case "ADD_LTOD": case "SUB_LTOD": case "RD_REAL": case "RD_DINT": case "RD_LREAL": case "SQRT": case "SER_LREAL": case "SQRT_REAL": case "LINTTOREAL": case "LINTTODINT": case "BOOL_TO": case "COS": case "SIN": case "TAN": case "ACOS": case "ASIN": case "SHR": case "SHL": case "ROR": case "ROL": case "NEG": case "INV": case "SQR": case "ADD": case "SUB": case "MUL": case "DIV": case "SUB_LREAL": case "ADD_LREAL": case "MUL_LREAL": case "DIV_LREAL": case "MOD": case "MOD_LWORD": case "MOD_LINT": case "MOD_LREAL": case "MAX": case "MIN": case "LIMIT": case "MUX": case "MUX_LREAL": case "MUX_REAL": case "MUX_DINT": case "MUX_INT": case "SEL": case "SEL_LREAL": case "SEL_REAL": case "SEL_DINT": case "SEL_INT": case "GT": case "GE": case "LE": case "LT": case "EQ": case "NE": case "REAL_TO_INT": case "REAL_TO_DINT": case "REAL_TO_STRING": case "LINT_TO_REAL": case "LINT_TO_DINT": case "LWORD_TO_DWORD": case "DWORD_TO_LWORD": case "SINT_TO_USINT": case "USINT_TO_SINT": case "SINT_TO_UINT": case "UINT_TO_SINT": case "SINT_TO_INT": case "INT_TO_SINT": case "SINT_TO_DINT": case "DINT_TO_SINT": case "SINT_TO_LINT": case "LINT_TO_SINT": case "USINT_TO_INT": case "INT_TO_USINT": case "USINT_TO_DINT": case "DINT_TO_USINT": case "USINT_TO_LINT": case "LINT_TO_USINT": case "UINT_TO_INT": case "INT_TO_UINT": case "UINT_TO_DINT": case "DINT_TO_UINT": case "UINT_TO_LINT": case "LINT_TO_UINT": case "INT_TO_DINT": case "DINT_TO_INT": case "INT_TO_LINT": case "LINT_TO_INT": case "DINT_TO_LINT": case "USINT_TO_UINT": case "UINT_TO_USINT": case "UINT_TO_WORD": case "WORD_TO_UINT": case "WORD_TO_INT": case "INT_TO_WORD": case "UINT_TO_DWORD": case "DWORD_TO_UINT": case "DWORD_TO_INT": case "INT_TO_DWORD": case "LCUTF8_TO_STRING": case "STRI_TO_CHARSTAR": case "STRING_CHARSTAR": case "STRING_CHARSTAR_OEM": case "CHARSTAR_TO_STRING_OEM": case "LAST_N_CHARACTERS_IN_STRING": case "GET_STRIC_STRLEN": case "LCUTF8_TO_STRING_OEM": case "SING_CHAR_LCUTF8_TO_STRING_OEM": case "SING_CHAR_LCUTF8_TO_STRING": case "SING_CHAR_STRING_TO_LCUTF8": case "STRING_TO_LCUTF8": case "STRING_TO_LCUTF8_OEM": case "IND_TO_STRING": case "RSTRING": case "WSTRING": case "STRING_TO_IND": case "OR": case "AND": case "XOR": case "SIND_EQ": case "RIND_EQ": case "UIND_EQ": case "SRT": case "SORT": case "SORT_CA": case "SORT_CD": case "TIME_TO_REAL": case "LTIMEOFDAY_TO_LREAL": case "TIMEOFDAY_TO_REAL": case "HOURS_TO_REAL": case "LTIME_TO_LREAL": case "LCMD_LPOS": case "LCMD_LVEL": case "LCMD_FEED": case "LCMD_POS": case "LCMD_VEL": case "LCMD_VEL_1": case "LCMD_VEL_2": case "LCMD_VEL_3": case "LCMD_VEL_4": case "LCMD_DIGIT_0": case "LCMD_DIGIT_1": case "LCMD_DIGIT_2": case "LCMD_DIGIT_3": case "LCMD_DIGIT_4": case "LCMD_DIGIT_5": case "LCMD_DIGIT_6": case "LCMD_DIGIT_7": case "LCMD_DIGIT_8": case "LCMD_DIGIT_9": case "LCMD_FUNCTION": case "LCMD_DECIMAL_POINT": case "LEFT": case "RIGHT": case "MID": case "MOVE": case "FIND": case "LEN": case "CTU": case "CTD": case "CTUD": case "LIMIT_SYMBOL": case "MUX9": case "SEL9": return true;
            // Any unlisted name, including an empty string, counts as not implemented.
            default: return false;
            }
        }
        public static string SystemBitSymbol(string name)
        {
            // A null name is switched as an empty string and falls to the default, so it yields
            // null.
            switch (name ?? "")
            {
                case "LcCpuRun": return "S7_CPU_RUN";
                case "LcSysNoRun": return "S7_CPU_NOT_RUN";
                case "LcCRTSignalBusy": return "SIG_BUSY";
                case "LcCRTReqToTransferBusy": return "SIG_REQ";
                case "LcCRTSignalOnEdge": return "SIG_ON_EDGE";
                case "LcCRTSignalOffEdge": return "SIG_OFF_EDGE";
                case "LcErrorFound": return "S7_ERROR_FOUND";
                case "LcCPUisReady": return "S7_CPU_READY";
                case "LcCPUisInReady": return "S7_CPU_IN_READY";
                case "LcOperatingModeSwitch0": return "S7_OPERATING_MODE_SWITCH";
                case "LcPullingPerformance": return "PREPULL_EXCEPTION";
                // This and the next name share "AXIS", so the mapping cannot be inverted to
                // recover the system bit.
                case "LcPositioningAxisRobot": return "AXIS";
                case "LcIsAxisRobot": return "AXIS";
                case "LcCPU_RunMode": return "RUN";
                case "LcCPU_StopMode": return "STOP";
                case "LcMpiCommuniBind": return "COMMUNICATION";
                case "LcCheckCommuniHandleStatus": return "COMM_STAT";
                // Unknown names give null, so callers must check the result before using it as a
                // symbol.
                default: return null;
            }
        }
        /// <summary>
        /// Besides the listed names, any string equal to its upper-invariant form counts, so
        /// "MYBOX", "001_X" and an empty string all return true, while "MyBox" returns false. This
        /// rule makes IsBox accept every all-uppercase name.
        /// </summary>
        public static bool IsLibraryCmd(string cmd) { return Array.IndexOf(new[] { "S7PLC.TON", "CBD.BT.CTON", "CBD.BT.CTON_V7", "CBD.BT.MAX", "CBD.BT.MIN", "CBD.BT.MUL", "CBD.BT.ADD", "CBD.BT.CTD" }, cmd) >= 0 || cmd == cmd.ToUpperInvariant(); }
        // 功能名形如 001_Bon1，数字开头那种是工艺轴的操作包/方案
        public static bool IsMotionCmd(string cmd) { int i = 0; while (i < cmd.Length && char.IsDigit(cmd[i])) i++; return i > 0 && i < cmd.Length - 2 && cmd[i] == '_'; }
        /// <summary>
        /// A null command is treated as empty and returns false. The SPL cleaning runs first but
        /// cannot affect these FBB prefixes.
        /// </summary>
        public static bool IsUnsupportedByDesign(string cmd) { string t = CleanTypeName(cmd ?? ""); return t.StartsWith("FBB1") || t.StartsWith("FBB2") || t.StartsWith("FBB3") || t.StartsWith("FBBX_") || t == "FBBRDF"; }
        /// <summary>
        /// The result rests only on this exclusion list, so comparison names, the SPL family,
        /// ASSIGN_ACTUAL_P_TO_ACTUAL_R, PLC_TO_PPU, PPU_TO_PLC and MPU give false. Every other
        /// name, including an unknown one, gives true.
        /// </summary>
        public static bool IsSmartBox(string cmd) { cmd = NormalizeBoxCmd(cmd); switch (cmd) { case "GT": case "GE": case "LE": case "LT": case "EQ": case "NE": case "ASSIGN_ACTUAL_P_TO_ACTUAL_R": case "PLC_TO_PPU": case "PPU_TO_PLC": case "SPL": case "SPL_M2M": case "SPL_P": case "SPL_HT": case "SPL_P_C": case "MPU": return false; default: return true; } }
        /// <summary>
        /// Leading digits are skipped and must be followed by '_' with more than two characters
        /// after them. The count is one plus a quarter of the text after that underscore, rounded
        /// down. For "6_ABCDEFGH": i = 1, length 10, 1 + (10 − 2) / 4 = 3. "ADD" returns 0 because
        /// its first character is not '_', and an empty string returns 0.
        /// </summary>
        public static int BoxInCount(string cmd) { int i = 0; while (i < cmd.Length && char.IsDigit(cmd[i])) i++; return i >= cmd.Length - 2 || cmd[i] != '_' || cmd == "LIMIT" ? 0 : 1 + (cmd.Length - (i + 1)) / 4; }
        public static string BoxGroupOf(string cmd)
        {
            // Normalizing first sends "MUX_V14" to the "MUX" case and so to "数据块".
            cmd = NormalizeBoxCmd(cmd);
            // Comparison boxes are recognised by a 'C', a digit from 6 to 9, and a '_'. BoxInCount
            // counts the name after its 'C', so "C6_ABCDEFGH" has 3 inputs. An input count other
            // than 3, 4, 5 or 9 falls through to the name switch below.
            if (cmd.Length >= 3 && cmd[0] == 'C' && cmd[1] >= '6' && cmd[1] <= '9' && cmd[2] == '_') switch (BoxInCount(cmd.Substring(1))) { case 3: return "比较(3路输入)"; case 4: return "比较(4路输入)"; case 5: return "比较(5路输入)"; case 9: return "比较(9路输入)"; }
            // Names with no case here return null and belong to no group, so BoxCmds entries such
            // as "ATAN", "RESET" or "INC" never appear under any BoxGroups label.
            switch (cmd) { case "COS": case "SIN": case "TAN": case "ACOS": case "ASIN": return "三角函数"; case "SHR": case "SHL": case "ROR": case "ROL": return "位移"; case "NEG": case "INV": case "ABS": case "ABS_INT": case "ABS_DINT": case "ABS_LREAL": case "ABS_REAL": case "SQR": case "LN": case "LOG": case "EXP": case "FRAC": return "逻辑运算"; case "R_TRIG": case "F_TRIG": case "SIND_EQ": case "RIND_EQ": case "UIND_EQ": case "RTO": case "DEBOUNCE": case "LIMIT": return "沿标志"; case "LIMIT_SYMBOL": return "输入输出"; case "CTU": case "CTD": case "CTUD": return "计数器"; case "REAL_TO_INT": case "REAL_TO_DINT": case "REAL_TO_STRING": case "LINT_TO_REAL": case "LINT_TO_DINT": case "LINTTODINT": case "LINTTOREAL": case "TIME_TO_REAL": case "LTIMEOFDAY_TO_LREAL": case "TIMEOFDAY_TO_REAL": case "HOURS_TO_REAL": case "LTIME_TO_LREAL": case "LCMD_LPOS": case "LCMD_LVEL": case "LCMD_FEED": case "LCMD_POS": case "LCMD_VEL": case "LCMD_VEL_1": case "LCMD_VEL_2": case "LCMD_VEL_3": case "LCMD_VEL_4": case "LCMD_DIGIT_0": case "LCMD_DIGIT_1": case "LCMD_DIGIT_2": case "LCMD_DIGIT_3": case "LCMD_DIGIT_4": case "LCMD_DIGIT_5": case "LCMD_DIGIT_6": case "LCMD_DIGIT_7": case "LCMD_DIGIT_8": case "LCMD_DIGIT_9": case "LCMD_FUNCTION": case "LCMD_DECIMAL_POINT": return "类型转换"; case "ADD": case "SUB": case "MUL": case "DIV": case "SUB_LREAL": case "ADD_LREAL": case "MUL_LREAL": case "DIV_LREAL": case "MOD": case "MOD_LWORD": case "MOD_LINT": case "MOD_LREAL": case "MAX": case "MIN": return "算术运算"; case "MUX": case "MUX_LREAL": case "MUX_REAL": case "MUX_DINT": case "MUX_INT": case "SEL": case "SEL_LREAL": case "SEL_REAL": case "SEL_DINT": case "SEL_INT": case "MUX9": case "SEL9": return "数据块"; case "SER": case "RSTR": case "WSTR": case "SUB_STR": case "VAL": case "STR": case "LEFT": case "RIGHT": case "MID": case "MOVE": case "FIND": case "LEN": case "SORT": case "SORT_CA": case "SORT_CD": return "字符串"; case "ADD_STIME": case "SUB_STIME": case "ADD_LTIME": case "SUB_LTIME": case "ADD_TOD": case "SUB_TOD": case "ADD_LTOD": case "SUB_LTOD": case "RD_REAL": case "RD_DINT": case "RD_LREAL": case "ADD_TIME": case "SUB_TIME": case "BOOL_TO": return "数据块3"; default: return null; }
        }
        /// <summary>
        /// For any group other than 选择功能名, BoxCmds is filtered in its own order by BoxGroupOf. For
        /// 选择功能名, a copy of BoxCmds is pruned: List.Remove drops only the first match and ignores
        /// names not present, so names like "CTU" or a second "R_TRIG" change nothing. Names never
        /// passed to Remove, such as RESET, SET, LIMIT, MUX, SEL, STR and VAL, stay unless one of
        /// the four FormatInternalTypeName results matches them.
        /// </summary>
        public static string[] BoxCmdsOf(string group) { if (group != "选择功能名") return Array.FindAll(BoxCmds, x => BoxGroupOf(x) == group); var words = new List<string>(BoxCmds); foreach (var hidden in MenuHiddenBoxCmds) words.Remove(hidden); words.Remove("INC"); words.Remove("DEC"); words.Remove("++"); words.Remove("R_TRIG"); words.Remove("F_TRIG"); words.Remove("RTO"); words.Remove("DEBOUNCE"); words.Remove("CTU"); words.Remove("CTD"); words.Remove("CTUD"); words.Remove("ADD_TIME"); words.Remove("SUB_TIME"); words.Remove("RD_REAL"); words.Remove("RD_DINT"); words.Remove("RD_LREAL"); words.Remove("SQR"); words.Remove("REAL_TO_INT"); words.Remove("REAL_TO_DINT"); words.Remove("REAL_TO_STRING"); words.Remove("LINT_TO_REAL"); words.Remove("LINT_TO_DINT"); words.Remove("LINTTODINT"); words.Remove("LINTTOREAL"); words.Remove("TIME_TO_REAL"); words.Remove("LTIMEOFDAY_TO_LREAL"); words.Remove("TIMEOFDAY_TO_REAL"); words.Remove("HOURS_TO_REAL"); words.Remove("LTIME_TO_LREAL"); words.Remove("LCMD_LPOS"); words.Remove("LCMD_LVEL"); words.Remove("LCMD_FEED"); words.Remove("LCMD_POS"); words.Remove("LCMD_VEL"); words.Remove("LCMD_VEL_1"); words.Remove("LCMD_VEL_2"); words.Remove("LCMD_VEL_3"); words.Remove("LCMD_VEL_4"); words.Remove("LCMD_DIGIT_0"); words.Remove("LCMD_DIGIT_1"); words.Remove("LCMD_DIGIT_2"); words.Remove("LCMD_DIGIT_3"); words.Remove("LCMD_DIGIT_4"); words.Remove("LCMD_DIGIT_5"); words.Remove("LCMD_DIGIT_6"); words.Remove("LCMD_DIGIT_7"); words.Remove("LCMD_DIGIT_8"); words.Remove("LCMD_DIGIT_9"); words.Remove("LCMD_FUNCTION"); words.Remove("LCMD_DECIMAL_POINT"); words.Remove("ADD"); words.Remove("SUB"); words.Remove("MUL"); words.Remove("DIV"); words.Remove("SUB_LREAL"); words.Remove("ADD_LREAL"); words.Remove("MUL_LREAL"); words.Remove("DIV_LREAL"); words.Remove("MOD"); words.Remove("MOD_LWORD"); words.Remove("MOD_LINT"); words.Remove("MOD_LREAL"); words.Remove("MAX"); words.Remove("MIN"); words.Remove("NEG"); words.Remove("INV"); words.Remove("ABS"); words.Remove("ABS_INT"); words.Remove("ABS_DINT"); words.Remove("ABS_LREAL"); words.Remove("ABS_REAL"); words.Remove("EQ"); words.Remove("NE"); words.Remove("GT"); words.Remove("GE"); words.Remove("LE"); words.Remove("LT"); words.Remove("ASSIGN_ACTUAL_P_TO_ACTUAL_R"); words.Remove("R_TRIG"); words.Remove("COS"); words.Remove("SIN"); words.Remove("TAN"); words.Remove("ACOS"); words.Remove("ASIN"); words.Remove("SHL"); words.Remove("SHR"); words.Remove("ROL"); words.Remove("ROR"); words.Remove("LN"); words.Remove("LOG"); words.Remove("EXP"); words.Remove("FRAC"); words.Remove("BOOL_TO"); words.Remove("PLC_TO_PPU"); words.Remove("PPU_TO_PLC"); words.Remove("MUX_LREAL"); words.Remove("MUX_REAL"); words.Remove("MUX_DINT"); words.Remove("MUX_INT"); words.Remove("SEL_LREAL"); words.Remove("SEL_REAL"); words.Remove("SEL_DINT"); words.Remove("SEL_INT"); words.Remove("SER"); words.Remove("RSTR"); words.Remove("WSTR"); words.Remove("SIND_EQ"); words.Remove("RIND_EQ"); words.Remove("UIND_EQ"); words.Remove(LkRenderer.FormatInternalTypeName("TIME")); words.Remove(LkRenderer.FormatInternalTypeName("S5TIME")); words.Remove(LkRenderer.FormatInternalTypeName("OUT")); words.Remove(LkRenderer.FormatInternalTypeName("S7_CPU_RUN")); return words.ToArray(); }
        /// <summary>
        /// BoxDisp returns its input for unlisted names, so the FormatInternalTypeName branch is
        /// reached only for a null cmd. CRLF and LF both become single spaces, keeping the name on
        /// one line; "GE" gives "&gt;=".
        /// </summary>
        public static string BoxName(string cmd) { return (BoxDisp(cmd) ?? LkRenderer.FormatInternalTypeName(cmd)).Replace("\r\n", "\n").Replace("\n", " "); }
        /// <summary>
        /// Labels for the first input slot, after normalization; null means the slot has no special
        /// label.
        /// </summary>
        public static string BoxIn1Role(string cmd) { switch (NormalizeBoxCmd(cmd)) { case "HOURS_TO_REAL": return "时"; case "LTIME_TO_LREAL": return "L时间"; case "LCMD_LPOS": case "LCMD_LVEL": return "索引"; case "LCMD_FEED": return "进给"; case "RD_REAL": case "RD_DINT": case "RD_LREAL": return "位"; default: return null; } }
        /// <summary>
        /// Second-slot labels; HOURS_TO_REAL continues the hour, minute, second sequence begun in
        /// BoxIn1Role.
        /// </summary>
        public static string BoxIn2Role(string cmd) { switch (NormalizeBoxCmd(cmd)) { case "HOURS_TO_REAL": return "分"; case "LTIME_TO_LREAL": return "L时间"; default: return null; } }
        /// <summary>
        /// Only HOURS_TO_REAL labels a third input.
        /// </summary>
        public static string BoxIn3Role(string cmd) { switch (NormalizeBoxCmd(cmd)) { case "HOURS_TO_REAL": return "秒"; default: return null; } }
        /// <summary>
        /// The switch keys on the display form from BoxDisp, so every ABS variant arrives as "ABS"
        /// and renders as |a|, and NEG arrives as "-" and renders as -a. ADD with a = "x" and b =
        /// "y" gives "x+y". Names with no formula fall back to the display text of the raw command.
        /// </summary>
        public static string BoxText(string cmd, string a, string b, string c) { switch (BoxDisp(NormalizeBoxCmd(cmd))) { case "MIN": return "min(" + a + "," + b + ")"; case "MAX": return "max(" + a + "," + b + ")"; case "ADD": return a + "+" + b; case "SUB": return a + "-" + b; case "MUL": return a + "*" + b; case "DIV": return a + "/" + b; case "SUB_LREAL": return a + "-" + b; case "ADD_LREAL": return a + "+" + b; case "MUL_LREAL": return a + "*" + b; case "DIV_LREAL": return a + "/" + b; case "-": return "-" + a; case "INV": return "/" + a; case "ABS": case "ABS_INT": case "ABS_DINT": case "ABS_LREAL": case "ABS_REAL": return "|" + a + "|"; case "COS": case "SIN": case "TAN": case "ACOS": case "ASIN": case "SQR": case "LN": case "LOG": case "EXP": case "FRAC": return BoxDisp(cmd) + "(" + a + ")"; case "XOR": return a + "⊕" + b; case "LCMD_DIGIT_0": return "0"; case "LCMD_DIGIT_1": return "1"; case "LCMD_DIGIT_2": return "2"; case "LCMD_DIGIT_3": return "3"; case "LCMD_DIGIT_4": return "4"; case "LCMD_DIGIT_5": return "5"; case "LCMD_DIGIT_6": return "6"; case "LCMD_DIGIT_7": return "7"; case "LCMD_DIGIT_8": return "8"; case "LCMD_DIGIT_9": return "9"; case "LCMD_FUNCTION": return "X"; case "LCMD_DECIMAL_POINT": return "."; default: return BoxDisp(cmd); } }
        /// <summary>
        /// Handles the boxes whose text uses a third or fourth operand, and passes everything else
        /// to the four-argument overload, dropping d. HOURS_TO_REAL with "1", "2", "3" gives
        /// "1:2:3", LCMD_POS with "X", "2" gives "axis:X,index:2", and "GT" falls through to yield
        /// "&gt;".
        /// </summary>
        public static string BoxText(string cmd, string a, string b, string c, string d) { switch (NormalizeBoxCmd(cmd)) { case "RD_REAL": case "RD_DINT": case "RD_LREAL": return "bit(" + a + "," + b + ")"; case "HOURS_TO_REAL": return a + ":" + b + ":" + c; case "LTIME_TO_LREAL": return a + ":" + b; case "LCMD_POS": case "LCMD_VEL": return "axis:" + a + ",index:" + b; case "LCMD_VEL_1": return a + "," + b + "," + c + "," + d; default: return BoxText(cmd, a, b, c); } }
        /// <summary>
        /// Comparison names become operator symbols, NEG becomes "-", and all ABS variants become
        /// "ABS". Other names, null included, are returned unchanged.
        /// </summary>
        static string BoxDisp(string cmd) { switch (cmd) { case "GT": return ">"; case "GE": return ">="; case "LE": return "<="; case "LT": return "<"; case "EQ": return "=="; case "NE": return "!="; case "NEG": return "-"; case "ABS": case "ABS_INT": case "ABS_DINT": case "ABS_LREAL": case "ABS_REAL": return "ABS"; default: return cmd; } }
        /// <summary>
        /// Only spaces are removed before matching, so "D INT" gives "DT_DINT" and "DT" gives
        /// "DT_REAL". Anything unmatched, including null, empty text and the DT_ forms this method
        /// itself returns, falls to "DT_INT".
        /// </summary>
        public static string NormalizeCmpDt(string dt) { switch (RemoveAscii(dt ?? "", " ")) { case "DINT": case "D_INT": return "DT_DINT"; case "REAL": case "DT": return "DT_REAL"; case "LREAL": case "L_REAL": return "DT_LREAL"; default: return "DT_INT"; } }
        /// <summary>
        /// The raw type is normalized first, and anything not DINT, REAL or LREAL shows as "INT".
        /// </summary>
        public static string CmpDtName(string dt) { switch (NormalizeCmpDt(dt)) { case "DT_DINT": return LkRenderer.FormatInternalTypeName("D_INT"); case "DT_REAL": return LkRenderer.FormatInternalTypeName("DT"); case "DT_LREAL": return LkRenderer.FormatInternalTypeName("L_REAL"); default: return "INT"; } }
        /// <summary>
        /// The suffix comes from matching CmpDtName's result against DINT, REAL and LREAL; any
        /// other result gives "_INT". For example, op "CMP_GE" with dt "INT" gives "CMP_GE_INT".
        /// </summary>
        public static string CmpFullText(string op, string dt) { switch (CmpDtName(dt)) { case "DINT": return op + "_DINT"; case "REAL": return op + "_REAL"; case "LREAL": return op + "_LREAL"; default: return op + "_INT"; } }
        /// <summary>
        /// Every character of remove is dropped wherever it occurs in s, and a new string is built.
        /// ("D INT", " ") gives "DINT"; a null s throws.
        /// </summary>
        static string RemoveAscii(string s, string remove) { char[] removeChars = remove.ToCharArray(); var q = new System.Text.StringBuilder(); foreach (char c in s) { if (Array.IndexOf(removeChars, c) < 0) q.Append(c); } return q.ToString(); }
        /// <summary>
        /// The three S7_var kinds share one label, and "placeholder" or any unknown kind is
        /// returned as given.
        /// </summary>
        public static string Name(string t) { switch (t) { case "boolean_param_or_symbol": return "常用参数"; case "symbol": return "自定义变量"; case "real_math": return "数学公式"; case "S7_var_aux": case "S7_var_math": case "S7_var": return "S7变量"; case "boolean_symbol": return "二进制套接字"; case "S7_symbol_aux": return "S7变量除法"; case "S7_symbol_math_res": return "公式收纳"; case "S7_symbol_aux_res": return "S7变量除法收纳"; case "S7_symbol_math_aux_res": return "S7变量除法收纳前置公式"; case "S7_symbol_aux_res_D": return "S7变量除法收纳(℅)"; case "S7_symbol_inds": return "内部套接字"; default: return t; } }
        public static bool IsTimer(string t) { return t == "S7PLC.TON" || t == "CBD.BT.TON" || t == "CBD.BT.TONR" || t == "CBD.BT.CTON" || t == "CBD.BT.CTON_V7"; }
        public static bool IsCounter(string t) { return t == "CBD.BT.CTU_H" || t == "CBD.BT.CTD_H" || t == "CBD.BT.CTUD_H" || t == "CBD.BT.CTU" || t == "CBD.BT.CTD" || t == "CTU" || t == "CTD" || t == "CTUD"; }
        public static bool IsEdge(string t) { return t == "PlcEdgeSim.R_TRIG" || t == "PlcEdgeSim.F_TRIG"; }
        public static bool IsCompare(string t) { return t == "kb40_kb41_kb250.Cmp" || t == "kb40_kb42_3038.Cmp3" || t == "kb40_kb41_kb250.Cmp2"; }
        public static bool IsMath(string t) { return t == "CBD.BT.MAX" || t == "CBD.BT.MIN" || t == "CBD.BT.MUL"; }
        public static bool IsLegacyMath(string t) { return t == "CBD.BT.ADD" || t == "CBD.BT.SUB"; }
        /// <summary>
        /// Any name other than MAX or MIN maps to "MUL", so callers should pass only names for
        /// which IsMath is true.
        /// </summary>
        public static string MathOp(string t) { return t == "CBD.BT.MAX" ? "MAX" : t == "CBD.BT.MIN" ? "MIN" : "MUL"; }
        /// <summary>
        /// Covers both current and legacy math types and returns null for everything else, e.g.
        /// "CBD.BT.SUB" gives "SUB".
        /// </summary>
        public static string IlMathOp(string t) { return IsMath(t) ? MathOp(t) : t == "CBD.BT.ADD" ? "ADD" : t == "CBD.BT.SUB" ? "SUB" : null; }
        /// <summary>
        /// Because IsLibraryCmd accepts any all-uppercase string, this returns true for names like
        /// "FOO" as well. A null t reaches IsBoxCmd's StartsWith and throws.
        /// </summary>
        public static bool IsBox(string t) { return IsTimer(t) || IsCounter(t) || IsEdge(t) || IsCompare(t) || IsMath(t) || IsLegacyMath(t) || IsBoxCmd(t) || IsMotionCmd(t) || IsLibraryCmd(t) || IsUnsupportedByDesign(t) || IsNetBox(t); }
        /// <summary>
        /// Symbols and two-letter names map to the same code, e.g. "&gt;=" and "GE" both give "GE".
        /// Anything else, null included, throws.
        /// </summary>
        public static string NormalizeOp(string op) { switch (op) { case ">": case "GT": return "GT"; case ">=": case "GE": return "GE"; case "==": case "EQ": return "EQ"; case "<=": case "LE": return "LE"; case "<": case "LT": return "LT"; case "!=": case "NE": return "NE"; default: throw new Exception("比较符号不合法：" + op); } }
        public static bool IsNumber(string a) { return TryNumber(a, out _); }
        /// <summary>
        /// True when the first character is '#', a quote, a double quote or a letter, so "TRUE" and
        /// "x1" qualify while "12" and an empty string do not. A null argument throws.
        /// </summary>
        public static bool IsLiteral(string a) { return a.Length != 0 && (a[0] == '#' || a[0] == '\'' || a[0] == '"' || char.IsLetter(a[0])); }
        /// <summary>
        /// The radix form is tried first; otherwise the text is parsed as an invariant-culture
        /// float, so "1.5" and "1e3" parse on any locale while "1,5" fails.
        /// </summary>
        public static bool TryNumber(string a, out double v) { v = 0; return TryRadix(a, out v) || double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
        static bool TryRadix(string s, out double v)
        {
            // At least five characters with '#' second are needed. Only uppercase W, B and D
            // prefixes count, and W or B also needs '#' third and seven or more characters.
            // "D#123" and "W##00FF" pass this check, while "w##00FF" does not.
            v = 0; if (s.Length < 5 || s[1] != '#') return false; char k = s[0] == 'W' ? 'w' : s[0] == 'B' ? 'b' : s[0] == 'D' ? 'd' : '\0'; if (k != 'd' && !((k == 'w' || k == 'b') && s.Length >= 7 && s[2] == '#')) return false;
            // Digits start after "D#" or after "W##"/"B##", with underscores removed as
            // separators. A tail of only underscores, as in "D#___", leaves no digits and fails.
            int p = k == 'd' ? 2 : 3; string dig = s.Remove(0, p).Replace("_", ""); if (dig.Length == 0) return false;
            // Digits are read right to left with place values of 2, 10 or 16. Any character
            // outside the hexadecimal set, or a digit above 1 under B, rejects the whole literal.
            // "B##1010" gives 0·1 + 1·2 + 0·4 + 1·8 = 10, and "W##00FF" gives 255.
            double m = 1; for (int i = dig.Length - 1; i >= 0; i--) { int d = "0123456789ABCDEF".IndexOf(char.ToUpperInvariant(dig[i])); if (d < 0 || k == 'b' && d > 1) return false; v += d * m; m *= k == 'b' ? 2 : k == 'd' ? 10.0 : 16.0; }
            // The sum is cast through long, so the value is returned as a whole number.
            if (m <= 1) return false; v = (long)v; return true;
        }
        /// <summary>
        /// F_TRIG and CBD.BT.MIN default to 1, Cmp3 defaults to 3, and every other type defaults to
        /// 0.
        /// </summary>
        public static int DefaultPreset(string t) { switch (t) { case "PlcEdgeSim.F_TRIG": return 1; case "kb40_kb42_3038.Cmp3": return 3; case "CBD.BT.MIN": return 1; default: return 0; } }
        public static bool IsItem(string t) { return Array.IndexOf(Items, t) >= 0; }
        public static bool IsOutput(string t) { return Array.IndexOf(Outputs, t) >= 0; }
        public static bool TryConst(string a, out double v)
        {
            // Only uppercase TRUE and FALSE are boolean constants, giving 1 and 0. "true" goes on
            // to TryNumber, where it is too short for the radix form and does not parse as a
            // float, so it fails.
            v = 0; switch (a ?? "") { case "TRUE": v = 1; return true; case "FALSE": v = 0; return true; }
            return TryNumber(a, out v);
        }
        /// <summary>
        /// Accepts the same values as TryConst and discards the parsed number.
        /// </summary>
        public static bool IsConst(string a) { return TryConst(a, out _); }
    }
}
