/*
 * Translates a master-skill index sent by the server into a catalog skill number, using one fixed
 * lookup table per master class. ServerMasterSkills.ToMasterClass first reduces the character
 * class to a table key, and the index is then looked up in that table. A miss at either step
 * yields false with a zero result. The tables are built once in the static initializer, and the
 * shown code only reads them afterwards.
 */
namespace Client.Main.Core.Utilities;

/// <summary>
/// Maps a server master-skill list index to the catalog skill number the renderer keys off,
/// per master character class.
/// </summary>
public static class MasterSkillIndexMap
{
    /// <summary>
    /// The outer key is the value returned by ToMasterClass (3, 7, 11, 13, 17, 23 or 25), and the
    /// inner key is the server index. The tables are sparse, so gaps such as index 44 under 3, or
    /// index 2 in any table, have no entry and make the lookup fail. In six tables, indices 1 to
    /// 18, 37 and 73 resolve to the same numbers (index 1 to 300, 37 to 325, 73 to 347), while the
    /// table for 25 uses its own range, such as index 1 to 578. Higher indices differ per class:
    /// index 41 gives 378 under 3 but 326 under 7.
    /// </summary>
    private static readonly Dictionary<byte, Dictionary<byte, ushort>> IndexToSkill = new()
    {
        [3] = new Dictionary<byte, ushort>
        {
            [1] = 300, [4] = 301, [6] = 302, [7] = 303, [8] = 304, [9] = 305, [10] = 306,
            [11] = 307, [12] = 308, [14] = 309, [15] = 310, [16] = 311, [17] = 312, [18] = 313,
            [37] = 325,
            [41] = 378, [42] = 379, [43] = 380, [45] = 381, [46] = 382, [47] = 383, [48] = 384,
            [49] = 385, [50] = 386, [51] = 334, [52] = 387, [54] = 388, [55] = 338, [56] = 389,
            [73] = 347,
            [77] = 397, [78] = 398, [79] = 399, [81] = 400, [82] = 401, [83] = 402,
            [85] = 403, [86] = 357, [87] = 358, [88] = 359, [89] = 404, [90] = 405, [92] = 362,
        },
        [7] = new Dictionary<byte, ushort>
        {
            [1] = 300, [4] = 301, [6] = 302, [7] = 303, [8] = 304, [9] = 305, [10] = 306,
            [11] = 307, [12] = 308, [14] = 309, [15] = 310, [16] = 311, [17] = 312, [18] = 313,
            [37] = 325,
            [41] = 326, [42] = 327, [43] = 328, [44] = 329, [45] = 330, [46] = 331, [49] = 332,
            [50] = 333, [51] = 334, [52] = 335, [53] = 336, [54] = 337, [55] = 338,
            [73] = 347,
            [77] = 348, [78] = 349, [79] = 350, [80] = 351, [81] = 352, [82] = 353,
            [83] = 354, [84] = 355, [85] = 356, [86] = 357, [87] = 358, [88] = 359,
            [89] = 360, [90] = 361, [92] = 362,
        },
        [11] = new Dictionary<byte, ushort>
        {
            [1] = 300, [4] = 301, [6] = 302, [7] = 303, [8] = 304, [9] = 305, [10] = 306,
            [11] = 307, [12] = 308, [14] = 309, [15] = 310, [16] = 311, [17] = 312, [18] = 313,
            [37] = 325,
            [41] = 413, [43] = 414, [44] = 415, [45] = 416, [46] = 417, [47] = 418, [48] = 419,
            [49] = 420, [51] = 421, [52] = 334, [53] = 422, [54] = 423, [55] = 424, [56] = 338,
            [73] = 347,
            [77] = 435, [78] = 436, [79] = 437, [81] = 438, [82] = 439, [83] = 440,
            [86] = 357, [87] = 358, [88] = 359, [89] = 441, [90] = 442, [92] = 362,
        },
        [13] = new Dictionary<byte, ushort>
        {
            [1] = 300, [4] = 301, [6] = 302, [7] = 303, [8] = 304, [9] = 305, [10] = 306,
            [11] = 307, [12] = 308, [14] = 309, [15] = 310, [16] = 311, [17] = 312, [18] = 313,
            [37] = 325,
            [41] = 479, [42] = 480, [43] = 481, [44] = 482, [45] = 483, [46] = 484, [48] = 485,
            [49] = 486, [50] = 487, [51] = 488, [52] = 334, [53] = 489, [54] = 490, [56] = 338,
            [73] = 347,
            [77] = 348, [78] = 349, [79] = 397, [80] = 398, [81] = 352, [82] = 353,
            [83] = 400, [84] = 401, [86] = 357, [87] = 358, [88] = 359, [89] = 405, [90] = 361, [92] = 362,
        },
        [17] = new Dictionary<byte, ushort>
        {
            [1] = 300, [4] = 301, [6] = 302, [7] = 303, [8] = 304, [9] = 305, [10] = 306,
            [11] = 307, [12] = 308, [14] = 309, [15] = 310, [16] = 311, [17] = 312, [18] = 313,
            [37] = 325,
            [41] = 508, [42] = 509, [43] = 510, [46] = 511, [47] = 512, [48] = 513, [49] = 514,
            [50] = 515, [51] = 516, [52] = 334, [54] = 517, [55] = 518, [56] = 338,
            [73] = 347,
            [77] = 526, [78] = 527, [79] = 528, [80] = 529, [81] = 530, [82] = 531,
            [83] = 532, [84] = 533, [86] = 357, [87] = 358, [88] = 359, [89] = 534, [90] = 535,
            [91] = 361, [92] = 362,
        },
        [23] = new Dictionary<byte, ushort>
        {
            [1] = 300, [4] = 301, [6] = 302, [7] = 303, [8] = 304, [9] = 305, [10] = 306,
            [11] = 307, [12] = 308, [14] = 309, [15] = 310, [16] = 311, [17] = 312, [18] = 313,
            [37] = 325,
            [41] = 448, [42] = 449, [43] = 450, [45] = 451, [46] = 452, [47] = 453, [48] = 454,
            [49] = 455, [50] = 456, [52] = 334, [53] = 457, [55] = 458, [56] = 338,
            [73] = 347,
            [77] = 465, [78] = 466, [81] = 467, [82] = 468, [85] = 469,
            [86] = 357, [87] = 358, [88] = 359, [89] = 470, [90] = 471, [92] = 362,
        },
        [25] = new Dictionary<byte, ushort>
        {
            [1] = 578, [4] = 579, [6] = 580, [7] = 581, [8] = 582, [9] = 583, [10] = 584,
            [11] = 585, [12] = 586, [14] = 587, [15] = 588, [16] = 589, [17] = 590, [18] = 591,
            [37] = 599,
            [41] = 551, [42] = 552, [45] = 554, [46] = 555, [51] = 600, [52] = 557, [53] = 558,
            [54] = 559, [55] = 601, [56] = 560,
            [73] = 603,
            [77] = 568, [78] = 569, [81] = 571, [82] = 572, [85] = 573,
            [86] = 604, [87] = 605, [88] = 606, [90] = 607, [92] = 608,
        },
    };

    /// <summary>
    /// Returns true only when both the class table and the index entry exist. For example, a class
    /// that ToMasterClass reduces to 7 with index 45 yields 330, while the same index under 25
    /// yields 554.
    /// </summary>
    public static bool TryGetSkillNumber(byte characterClass, byte masterSkillIndex, out ushort skillNumber)
    {
        // Assigned up front because the && short-circuits when no table matches the class, so the
        // inner TryGetValue never runs. The out parameter must still be set, and callers see 0 on
        // every false result.
        skillNumber = 0;
        // The key is the reduced class, not characterClass itself, so any class that does not
        // reduce to one of the seven keys returns false.
        return IndexToSkill.TryGetValue(ServerMasterSkills.ToMasterClass(characterClass), out var m)
               && m.TryGetValue(masterSkillIndex, out skillNumber);
    }
}
