internal sealed partial class RecordSet {
    /// <summary>
    /// Token001 through Token213 are readonly, so their values cannot change after construction.
    /// Code that needs them as a group goes through GetTokens or GetTokenArray rather than naming
    /// each field.
    /// </summary>
    public readonly CompositeKey Token001;
    public readonly CompositeKey Token002;
    public readonly CompositeKey Token003;
    public readonly CompositeKey Token004;
    public readonly CompositeKey Token005;
    public readonly CompositeKey Token006;
    public readonly CompositeKey Token007;
    public readonly CompositeKey Token008;
    public readonly CompositeKey Token009;
    public readonly CompositeKey Token010;
    public readonly CompositeKey Token011;
    public readonly CompositeKey Token012;
    public readonly CompositeKey Token013;
    public readonly CompositeKey Token014;
    public readonly CompositeKey Token015;
    public readonly CompositeKey Token016;
    public readonly CompositeKey Token017;
    public readonly CompositeKey Token018;
    public readonly CompositeKey Token019;
    public readonly CompositeKey Token020;
    public readonly CompositeKey Token021;
    public readonly CompositeKey Token022;
    public readonly CompositeKey Token023;
    public readonly CompositeKey Token024;
    public readonly CompositeKey Token025;
    public readonly CompositeKey Token026;
    public readonly CompositeKey Token027;
    public readonly CompositeKey Token028;
    public readonly CompositeKey Token029;
    public readonly CompositeKey Token030;
    public readonly CompositeKey Token031;
    public readonly CompositeKey Token032;
    public readonly CompositeKey Token033;
    public readonly CompositeKey Token034;
    public readonly CompositeKey Token035;
    public readonly CompositeKey Token036;
    public readonly CompositeKey Token037;
    public readonly CompositeKey Token038;
    public readonly CompositeKey Token039;
    public readonly CompositeKey Token040;
    public readonly CompositeKey Token041;
    public readonly CompositeKey Token042;
    public readonly CompositeKey Token043;
    public readonly CompositeKey Token044;
    public readonly CompositeKey Token045;
    public readonly CompositeKey Token046;
    public readonly CompositeKey Token047;
    public readonly CompositeKey Token048;
    public readonly CompositeKey Token049;
    public readonly CompositeKey Token050;
    public readonly CompositeKey Token051;
    public readonly CompositeKey Token052;
    /// <summary>
    /// Sorted array that GetTokenArray fills on its first call and then hands back unchanged. It is
    /// null until that call. GetTokenArray assigns it only after the list is fully collected,
    /// sorted and copied, so the field holds either null or a finished array.
    /// </summary>
    private CompositeKey[] tokenCache;
    public readonly CompositeKey Token053;
    public readonly CompositeKey Token054;
    public readonly CompositeKey Token055;
    public readonly CompositeKey Token056;
    public readonly CompositeKey Token057;
    public readonly CompositeKey Token058;
    public readonly CompositeKey Token059;
    public readonly CompositeKey Token060;
    public readonly CompositeKey Token061;
    public readonly CompositeKey Token062;
    public readonly CompositeKey Token063;
    public readonly CompositeKey Token064;
    public readonly CompositeKey Token065;
    public readonly CompositeKey Token066;
    public readonly CompositeKey Token067;
    public readonly CompositeKey Token068;
    public readonly CompositeKey Token069;
    public readonly CompositeKey Token070;
    public readonly CompositeKey Token071;
    public readonly CompositeKey Token072;
    public readonly CompositeKey Token073;
    public readonly CompositeKey Token074;
    public readonly CompositeKey Token075;
    public readonly CompositeKey Token076;
    public readonly CompositeKey Token077;
    public readonly CompositeKey Token078;
    public readonly CompositeKey Token079;
    public readonly CompositeKey Token080;
    public readonly CompositeKey Token081;
    public readonly CompositeKey Token082;
    public readonly CompositeKey Token083;
    public readonly CompositeKey Token084;
    public readonly CompositeKey Token085;
    public readonly CompositeKey Token086;
    public readonly CompositeKey Token087;
    public readonly CompositeKey Token088;
    public readonly CompositeKey Token089;
    public readonly CompositeKey Token090;
    public readonly CompositeKey Token091;
    public readonly CompositeKey Token092;
    public readonly CompositeKey Token093;
    public readonly CompositeKey Token094;
    public readonly CompositeKey Token095;
    public readonly CompositeKey Token096;
    public readonly CompositeKey Token097;
    public readonly CompositeKey Token098;
    public readonly CompositeKey Token099;
    public readonly CompositeKey Token100;
    public readonly CompositeKey Token101;
    public readonly CompositeKey Token102;
    public readonly CompositeKey Token103;
    public readonly CompositeKey Token104;
    public readonly CompositeKey Token105;
    public readonly CompositeKey Token106;
    public readonly CompositeKey Token107;
    public readonly CompositeKey Token108;
    public readonly CompositeKey Token109;
    public readonly CompositeKey Token110;
    public readonly CompositeKey Token111;
    public readonly CompositeKey Token112;
    public readonly CompositeKey Token113;
    public readonly CompositeKey Token114;
    public readonly CompositeKey Token115;
    public readonly CompositeKey Token116;
    public readonly CompositeKey Token117;
    public readonly CompositeKey Token118;
    public readonly CompositeKey Token119;
    public readonly CompositeKey Token120;
    public readonly CompositeKey Token121;
    public readonly CompositeKey Token122;
    public readonly CompositeKey Token123;
    public readonly CompositeKey Token124;
    public readonly CompositeKey Token125;
    public readonly CompositeKey Token126;
    public readonly CompositeKey Token127;
    public readonly CompositeKey Token128;
    public readonly CompositeKey Token129;
    public readonly CompositeKey Token130;
    public readonly CompositeKey Token131;
    public readonly CompositeKey Token132;
    public readonly CompositeKey Token133;
    public readonly CompositeKey Token134;
    public readonly CompositeKey Token135;
    public readonly CompositeKey Token136;
    public readonly CompositeKey Token137;
    public readonly CompositeKey Token138;
    public readonly CompositeKey Token139;
    public readonly CompositeKey Token140;
    public readonly CompositeKey Token141;
    public readonly CompositeKey Token142;
    public readonly CompositeKey Token143;
    public readonly CompositeKey Token144;
    public readonly CompositeKey Token145;
    public readonly CompositeKey Token146;
    public readonly CompositeKey Token147;
    public readonly CompositeKey Token148;
    public readonly CompositeKey Token149;
    public readonly CompositeKey Token150;
    public readonly CompositeKey Token151;
    /// <summary>
    /// Plain boolean that only GetFlag and SetFlag touch. Unlike tokenCache, it is never read or
    /// written under a lock.
    /// </summary>
    private bool flag;
    public readonly CompositeKey Token152;
    public readonly CompositeKey Token153;
    public readonly CompositeKey Token154;
    public readonly CompositeKey Token155;
    public readonly CompositeKey Token156;
    public readonly CompositeKey Token157;
    public readonly CompositeKey Token158;
    public readonly CompositeKey Token159;
    public readonly CompositeKey Token160;
    public readonly CompositeKey Token161;
    public readonly CompositeKey Token162;
    public readonly CompositeKey Token163;
    public readonly CompositeKey Token164;
    public readonly CompositeKey Token165;
    public readonly CompositeKey Token166;
    public readonly CompositeKey Token167;
    public readonly CompositeKey Token168;
    public readonly CompositeKey Token169;
    public readonly CompositeKey Token170;
    public readonly CompositeKey Token171;
    public readonly CompositeKey Token172;
    public readonly CompositeKey Token173;
    public readonly CompositeKey Token174;
    public readonly CompositeKey Token175;
    public readonly CompositeKey Token176;
    public readonly CompositeKey Token177;
    public readonly CompositeKey Token178;
    public readonly CompositeKey Token179;
    public readonly CompositeKey Token180;
    public readonly CompositeKey Token181;
    public readonly CompositeKey Token182;
    public readonly CompositeKey Token183;
    public readonly CompositeKey Token184;
    public readonly CompositeKey Token185;
    public readonly CompositeKey Token186;
    public readonly CompositeKey Token187;
    public readonly CompositeKey Token188;
    public readonly CompositeKey Token189;
    public readonly CompositeKey Token190;
    public readonly CompositeKey Token191;
    public readonly CompositeKey Token192;
    public readonly CompositeKey Token193;
    public readonly CompositeKey Token194;
    public readonly CompositeKey Token195;
    public readonly CompositeKey Token196;
    public readonly CompositeKey Token197;
    public readonly CompositeKey Token198;
    public readonly CompositeKey Token199;
    public readonly CompositeKey Token200;
    public readonly CompositeKey Token201;
    public readonly CompositeKey Token202;
    public readonly CompositeKey Token203;
    public readonly CompositeKey Token204;
    public readonly CompositeKey Token205;
    public readonly CompositeKey Token206;
    public readonly CompositeKey Token207;
    public readonly CompositeKey Token208;
    public readonly CompositeKey Token209;
    public readonly CompositeKey Token210;
    public readonly CompositeKey Token211;
    public readonly CompositeKey Token212;
    public readonly CompositeKey Token213;

    /// <summary>
    /// Each statement builds one CompositeKey from two int arguments and stores it in one readonly
    /// field. The statements do not follow the numeric order of the field names, so find a key by
    /// its field name rather than by its position. Readonly fields can only be set here or in an
    /// initializer, so any field this constructor does not assign keeps the default value of
    /// CompositeKey for the life of the instance.
    /// </summary>
    public RecordSet() {
        Token070 = new CompositeKey(81884424, 7);
        Token186 = new CompositeKey(-546074382, 8);
        Token108 = new CompositeKey(-1614936328, 8);
        Token162 = new CompositeKey(131425644, 8);
        Token047 = new CompositeKey(1597100066, 8);
        Token178 = new CompositeKey(-1073107096, 8);
        Token068 = new CompositeKey(1838533863, 10);
        Token151 = new CompositeKey(-1428630390, 8);
        Token090 = new CompositeKey(1411238521, 8);
        Token203 = new CompositeKey(-382323950, 8);
        Token096 = new CompositeKey(-508358788, 8);
        Token193 = new CompositeKey(-1886427412, 12);
        Token157 = new CompositeKey(-148858983, 8);
        Token001 = new CompositeKey(-425662484, 8);
        Token039 = new CompositeKey(1479684703, 8);
        Token113 = new CompositeKey(950130667, 8);
        Token066 = new CompositeKey(104986909, 8);
        Token192 = new CompositeKey(111323422, 8);
        Token028 = new CompositeKey(512849414, 8);
        Token044 = new CompositeKey(1915294230, 8);
        Token122 = new CompositeKey(199092630, 8);
        Token105 = new CompositeKey(-1927965007, 0);
        Token052 = new CompositeKey(1647114466, 3);
        Token022 = new CompositeKey(-317376818, 8);
        Token175 = new CompositeKey(-422017153, 8);
        Token007 = new CompositeKey(-504398491, 10);
        Token088 = new CompositeKey(2096922040, 10);
        Token206 = new CompositeKey(1739380558, 8);
        Token138 = new CompositeKey(-505094806, 8);
        Token126 = new CompositeKey(430995329, 10);
        Token144 = new CompositeKey(2057458503, 4);
        Token089 = new CompositeKey(-1644092193, 8);
        Token111 = new CompositeKey(-1503588945, 8);
        Token082 = new CompositeKey(-448997943, 1);
        Token145 = new CompositeKey(918868462, 8);
        Token012 = new CompositeKey(146819028, 8);
        Token097 = new CompositeKey(-152235307, 8);
        Token038 = new CompositeKey(-1833470016, 10);
        Token059 = new CompositeKey(243068554, 8);
        Token201 = new CompositeKey(265631594, 8);
        Token142 = new CompositeKey(-432171014, 8);
        Token036 = new CompositeKey(115686426, 8);
        Token043 = new CompositeKey(-1012885280, 8);
        Token191 = new CompositeKey(-1181740062, 8);
        Token205 = new CompositeKey(-1714420521, 2);
        Token176 = new CompositeKey(534543730, 9);
        Token056 = new CompositeKey(-6522496, 8);
        Token045 = new CompositeKey(1918105860, 0);
        Token065 = new CompositeKey(1640932497, 0);
        Token101 = new CompositeKey(416143902, 8);
        Token115 = new CompositeKey(457183709, 8);
        Token185 = new CompositeKey(234598857, 0);
        Token002 = new CompositeKey(1846453865, 8);
        Token143 = new CompositeKey(-2074833072, 10);
        Token079 = new CompositeKey(-1347262473, 8);
        Token187 = new CompositeKey(-930305184, 0);
        Token213 = new CompositeKey(1757360013, 8);
        Token078 = new CompositeKey(1789462844, 10);
        Token182 = new CompositeKey(1264954651, 8);
        Token085 = new CompositeKey(-1516412021, 5);
        Token110 = new CompositeKey(967123207, 0);
        Token083 = new CompositeKey(912857434, 8);
        Token146 = new CompositeKey(-183406044, 8);
        Token071 = new CompositeKey(-498147084, 8);
        Token165 = new CompositeKey(-294610931, 8);
        Token139 = new CompositeKey(-1609386312, 8);
        Token080 = new CompositeKey(-1459005433, 4);
        Token128 = new CompositeKey(-1992639333, 4);
        Token041 = new CompositeKey(-1167786985, 3);
        Token147 = new CompositeKey(-213790855, 8);
        Token107 = new CompositeKey(-1667516121, 8);
        Token154 = new CompositeKey(-2100059069, 10);
        Token136 = new CompositeKey(386144287, 10);
        Token161 = new CompositeKey(-571673316, 0);
        Token018 = new CompositeKey(634724234, 8);
        Token119 = new CompositeKey(-1713247159, 8);
        Token030 = new CompositeKey(1741061375, 8);
        Token127 = new CompositeKey(994341881, 8);
        Token003 = new CompositeKey(664192173, 10);
        Token166 = new CompositeKey(790628911, 8);
        Token031 = new CompositeKey(-471005668, 8);
        Token159 = new CompositeKey(-2118091544, 8);
        Token017 = new CompositeKey(1173388910, 12);
        Token042 = new CompositeKey(-1375992126, 8);
        Token075 = new CompositeKey(1510388718, 8);
        Token135 = new CompositeKey(1272595303, 8);
        Token072 = new CompositeKey(1781972158, 8);
        Token053 = new CompositeKey(1763950571, 8);
        Token015 = new CompositeKey(-495792156, 8);
        Token189 = new CompositeKey(-594823710, 8);
        Token112 = new CompositeKey(1960022861, 8);
        Token124 = new CompositeKey(-2057912156, 8);
        Token158 = new CompositeKey(1980333883, 10);
        Token081 = new CompositeKey(-1490287341, 4);
        Token019 = new CompositeKey(-75904253, 8);
        Token034 = new CompositeKey(-378252695, 8);
        Token120 = new CompositeKey(1495649686, 8);
        Token073 = new CompositeKey(1599810212, 10);
        Token087 = new CompositeKey(592858989, 8);
        Token170 = new CompositeKey(1142108605, 3);
        Token177 = new CompositeKey(1134063921, 8);
        Token149 = new CompositeKey(670652322, 8);
        Token210 = new CompositeKey(909373200, 8);
        Token150 = new CompositeKey(-907207007, 8);
        Token009 = new CompositeKey(-889766766, 4);
        Token064 = new CompositeKey(300377043, 8);
        Token130 = new CompositeKey(547174614, 8);
        Token091 = new CompositeKey(-1644307889, 8);
        Token114 = new CompositeKey(-264417385, 10);
        Token024 = new CompositeKey(-1615380173, 8);
        Token103 = new CompositeKey(-2146760473, 0);
        Token183 = new CompositeKey(-1287574813, 3);
        Token100 = new CompositeKey(-1704750318, 10);
        Token171 = new CompositeKey(494128868, 8);
        Token049 = new CompositeKey(-682731092, 8);
        Token152 = new CompositeKey(-792667280, 10);
        Token010 = new CompositeKey(1656368838, 8);
        Token184 = new CompositeKey(-1989631042, 8);
        Token123 = new CompositeKey(-266759670, 10);
        Token033 = new CompositeKey(584527857, 10);
        Token106 = new CompositeKey(-1400104188, 8);
        Token167 = new CompositeKey(1696258942, 8);
        Token133 = new CompositeKey(-118985248, 8);
        Token190 = new CompositeKey(-175029634, 8);
        Token025 = new CompositeKey(-1087035900, 10);
        Token188 = new CompositeKey(-1146969398, 8);
        Token125 = new CompositeKey(923632345, 10);
        Token094 = new CompositeKey(-985922878, 8);
        Token174 = new CompositeKey(1083861144, 8);
        Token092 = new CompositeKey(823434531, 8);
        Token004 = new CompositeKey(-2138847985, 8);
        Token209 = new CompositeKey(15037461, 8);
        Token037 = new CompositeKey(-946026307, 8);
        Token211 = new CompositeKey(-1104460801, 10);
        Token121 = new CompositeKey(-1189577405, 8);
        Token076 = new CompositeKey(-844107090, 8);
        Token005 = new CompositeKey(-1933178363, 8);
        Token077 = new CompositeKey(-2022061357, 8);
        Token199 = new CompositeKey(1311935393, 8);
        Token194 = new CompositeKey(-1250934833, 8);
        Token035 = new CompositeKey(-470481162, 10);
        Token046 = new CompositeKey(779193351, 8);
        Token116 = new CompositeKey(1070844903, 8);
        Token013 = new CompositeKey(1178261613, 8);
        Token134 = new CompositeKey(1943027053, 8);
        Token168 = new CompositeKey(2012063174, 8);
        Token057 = new CompositeKey(-1370607677, 8);
        Token195 = new CompositeKey(377025712, 3);
        Token148 = new CompositeKey(1696474101, 8);
        Token040 = new CompositeKey(1597529817, 8);
        Token023 = new CompositeKey(-1442795787, 8);
        Token140 = new CompositeKey(-1268818376, 3);
        Token026 = new CompositeKey(-269737969, 10);
        Token084 = new CompositeKey(1615572464, 10);
        Token074 = new CompositeKey(-840989772, 10);
        Token200 = new CompositeKey(1705662133, 8);
        Token016 = new CompositeKey(-445321405, 8);
        Token208 = new CompositeKey(1318178105, 8);
        Token118 = new CompositeKey(936960167, 8);
        Token160 = new CompositeKey(430862176, 8);
        Token198 = new CompositeKey(-1720858862, 4);
        Token197 = new CompositeKey(1060485204, 8);
        Token011 = new CompositeKey(-1533507181, 8);
        Token204 = new CompositeKey(1374271421, 8);
        Token055 = new CompositeKey(-1888952031, 8);
        Token086 = new CompositeKey(-410009264, 8);
        Token172 = new CompositeKey(2125690765, 8);
        Token014 = new CompositeKey(113484574, 8);
        Token061 = new CompositeKey(-407548426, 0);
        Token020 = new CompositeKey(468279032, 0);
        Token050 = new CompositeKey(-3569387, 0);
        Token067 = new CompositeKey(-1621034286, 10);
        Token117 = new CompositeKey(-1966775154, 8);
        Token021 = new CompositeKey(-631452317, 8);
        Token095 = new CompositeKey(2066113817, 0);
        Token029 = new CompositeKey(-167214449, 8);
        Token163 = new CompositeKey(-1404018680, 10);
        Token155 = new CompositeKey(2069738603, 10);
        Token156 = new CompositeKey(-1939513046, 10);
        Token173 = new CompositeKey(461318965, 0);
        Token006 = new CompositeKey(-357730588, 8);
        Token212 = new CompositeKey(321006713, 8);
        Token008 = new CompositeKey(2006566784, 8);
        Token054 = new CompositeKey(1089367010, 0);
        Token169 = new CompositeKey(1508112317, 8);
        Token132 = new CompositeKey(1398869021, 8);
        Token153 = new CompositeKey(1785809590, 8);
        Token181 = new CompositeKey(-419489906, 10);
        Token032 = new CompositeKey(-1441135109, 8);
        Token051 = new CompositeKey(-1107175393, 10);
        Token104 = new CompositeKey(701738957, 8);
        Token131 = new CompositeKey(1502990713, 10);
        Token102 = new CompositeKey(1981311599, 10);
        Token093 = new CompositeKey(1485563238, 2);
        Token048 = new CompositeKey(-279915728, 8);
        Token062 = new CompositeKey(1741583969, 8);
        Token098 = new CompositeKey(-431197850, 8);
        Token109 = new CompositeKey(893580153, 8);
        Token069 = new CompositeKey(-882031312, 8);
        Token137 = new CompositeKey(-129753055, 8);
        Token196 = new CompositeKey(-479853498, 8);
        Token058 = new CompositeKey(-1974772975, 8);
        Token164 = new CompositeKey(1737326118, 8);
        Token141 = new CompositeKey(1919833747, 8);
        Token099 = new CompositeKey(-1864372018, 8);
        Token180 = new CompositeKey(-370437778, 8);
        Token027 = new CompositeKey(2006438063, 8);
        Token202 = new CompositeKey(-940089361, 8);
        Token060 = new CompositeKey(1830125831, 8);
        Token063 = new CompositeKey(-993017235, 8);
        Token207 = new CompositeKey(-2087032985, 8);
        Token179 = new CompositeKey(1649130531, 8);
        Token129 = new CompositeKey(-2142349968, 8);
    }

    /// <summary>
    /// Each call creates a new RecordEnumerator bound to this instance through owner, so two
    /// callers enumerate independently of each other. The -2 is passed to the enumerator's
    /// constructor as is. GetTokenArray consumes this sequence once and caches a sorted copy.
    /// </summary>
    public System.Collections.Generic.IEnumerable<CompositeKey> GetTokens() {
        return new RecordEnumerator(-2) { owner = this };
    }

    /// <summary>
    /// Returns the field directly. No lock is taken, so a concurrent SetFlag gives only the
    /// ordering guarantees of a plain bool field.
    /// </summary>
    public bool GetFlag() {
        return flag;
    }

    /// <summary>
    /// Overwrites the field with no check and no synchronization. The last writer wins.
    /// </summary>
    public void SetFlag(bool value) {
        flag = value;
    }

    /// <summary>
    /// Builds the sorted token array at most once per instance, using double-checked locking, and
    /// returns the cached array on every later call. For example, two threads that call it together
    /// both see null. One takes the lock, enumerates, sorts and stores the array. The other waits,
    /// re-checks, finds the array and skips the work. Every caller gets the same array object, so
    /// writing into it changes what all later callers see.
    /// </summary>
    public CompositeKey[] GetTokenArray() {
        if (tokenCache == null) {
            RecordSet recordSet = this;
            // The lock object is the RecordSet itself. Any other code that locks the same instance
            // shares this lock and can delay the first build.
            lock (recordSet) {
                // This second check is what keeps a thread that waited on the lock from
                // enumerating and sorting again after another thread has already built the cache.
                if (tokenCache == null) {
                    // The 256 only presizes the list. A longer sequence grows the list as usual,
                    // and a shorter one leaves unused capacity that ToArray drops.
                    System.Collections.Generic.List<CompositeKey> list = new System.Collections.Generic.List<CompositeKey>(256);
                    foreach (CompositeKey item in GetTokens()) {
                        list.Add(item);
                    }
                    // On the first build the delegate is created from
                    // SortComparer.Instance.Compare and stored in a static field, so later builds
                    // in any RecordSet reuse it. The lock here belongs to one instance, so two
                    // instances building at once may each create a delegate. Both wrap the same
                    // method on the same Instance and sort the same way. List.Sort is not stable,
                    // so items that Compare reports as equal can end up in any order relative to
                    // each other.
                    list.Sort(SortComparer.comparison ?? (SortComparer.comparison = new System.Comparison<CompositeKey>(SortComparer.Instance.Compare)));
                    // ToArray copies the sorted list into a new array of exactly the item count.
                    // Only that array is kept, and the list is released.
                    tokenCache = list.ToArray();
                }
            }
        }
        return tokenCache;
    }

    [System.Serializable]
    private sealed partial class SortComparer {
        /// <summary>
        /// Static delegate shared by every RecordSet. It is null until the first GetTokenArray call
        /// assigns it through the ?? expression.
        /// </summary>
        public static System.Comparison<CompositeKey> comparison;

        /// <summary>
        /// Single shared comparer whose Compare method backs the comparison delegate. Being static
        /// readonly, it exists before any sort runs.
        /// </summary>
        public static readonly SortComparer Instance = new SortComparer();

        public SortComparer() {
        }
    }
}

internal static class TypeComparer {
    /// <summary>
    /// Compares two types by shape. By-ref, pointer and array wrappers must match in kind, and
    /// arrays also in rank; each is then peeled and its element types compared recursively. At the
    /// end, constructed generic types are reduced to their generic definitions, so type arguments
    /// are ignored. For example, List&lt;int&gt; and List&lt;string&gt; are equal, and so are ref
    /// List&lt;int&gt; and ref List&lt;string&gt;. int[] and int[,] are not equal, and int* and ref
    /// int are not equal.
    /// </summary>
    public static bool TypesEquivalent(System.Type left, System.Type right) {
        // Reference equality of System.Type comes first. It also makes two nulls equal before the
        // null check below runs.
        if (left == right) {
            return true;
        }
        // Reached only when the types differ by reference, so exactly one null here, or both
        // non-null but different.
        if (left == null || right == null) {
            return false;
        }
        // Wrapper kinds are tested in a fixed order: by-ref, then pointer, then array. Each "right
        // is X" check after a block rejects a pair where only the right side is that kind. Without
        // those checks, such a pair could reach the generic step and be compared wrongly.
        if (left.IsByRef) {
            if (!right.IsByRef) {
                return false;
            }
            return TypesEquivalent(left.GetElementType(), right.GetElementType());
        }
        if (right.IsByRef) {
            return false;
        }
        if (left.IsPointer) {
            if (!right.IsPointer) {
                return false;
            }
            return TypesEquivalent(left.GetElementType(), right.GetElementType());
        }
        if (right.IsPointer) {
            return false;
        }
        if (left.IsArray) {
            if (!right.IsArray) {
                return false;
            }
            // Rank must match before elements are compared. int[] has rank 1 and int[,] has rank
            // 2, so they differ even though both element types are int.
            if (left.GetArrayRank() != right.GetArrayRank()) {
                return false;
            }
            return TypesEquivalent(left.GetElementType(), right.GetElementType());
        }
        if (right.IsArray) {
            return false;
        }
        // A constructed type such as Dictionary<string, int> becomes Dictionary<,>. An open
        // definition is left as it is, so List<> compared with List<int> also counts as equal.
        if (left.IsGenericType && !left.IsGenericTypeDefinition) {
            left = left.GetGenericTypeDefinition();
        }
        if (right.IsGenericType && !right.IsGenericTypeDefinition) {
            right = right.GetGenericTypeDefinition();
        }
        // Non-generic types reach this point unchanged and must be the same Type object. No base
        // type or interface is considered, so string and object are not equal.
        if (left == right) {
            return true;
        }
        return false;
    }
}

/// <summary>
/// RecordBase subtype that carries one string label. The label starts as null until SetLabel is
/// called.
/// </summary>
internal sealed class LabelElement : RecordBase {
    private string label;

    public LabelElement() {
    }

    public string GetLabel() {
        return label;
    }

    /// <summary>
    /// Stores the reference as given, including null or an empty string, with no validation.
    /// </summary>
    public void SetLabel(string value) {
        label = value;
    }

    /// <summary>
    /// Returns the constant 3 for every LabelElement, whatever its label holds.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public override byte RecordFlags() {
        return 3;
    }
}
