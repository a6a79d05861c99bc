/*
 * Provides a run of static string accessors on the partial class aic, each tied to one slot of
 * ejr. Every accessor returns the slot's value when it is non-null, and otherwise returns what ejs
 * gives for that slot index, an offset and a length. The hex slot index in each accessor equals
 * the number in its method name and is passed unchanged as the first ejs argument. The offsets are
 * packed end to end: each is the previous offset plus the previous length, running from 0x1c422 to
 * 0x1dda4 with no gaps or overlaps.
 */
namespace abo
{
    internal partial class aic
    {
        public static string GetString2737()
        {
            // Slot 0x0ab1 is decimal 2737, the number in the method name; ejs is reached only when
            // ejr holds null there, and gets offset 0x1c422 with length 0x23.
            return ejr[0x0ab1] ?? ejs(0x0ab1, 0x0001c422, 0x23);
        }

        public static string GetString2738()
        {
            // Offset 0x1c445 is the previous offset 0x1c422 plus its length 0x23; changing any
            // length means shifting every later offset by the same amount.
            return ejr[0x0ab2] ?? ejs(0x0ab2, 0x0001c445, 0x31);
        }

        public static string GetString2739()
        {
            return ejr[0x0ab3] ?? ejs(0x0ab3, 0x0001c476, 0x2c);
        }

        public static string GetString2740()
        {
            // Here 0x1c4a2 = 0x1c476 + 0x2c; the length 0x27 is 39 in decimal, so the next
            // accessor's offset is 0x1c4c9.
            return ejr[0x0ab4] ?? ejs(0x0ab4, 0x0001c4a2, 0x27);
        }

        public static string GetString2741()
        {
            return ejr[0x0ab5] ?? ejs(0x0ab5, 0x0001c4c9, 0x19);
        }

        public static string GetString2742()
        {
            return ejr[0x0ab6] ?? ejs(0x0ab6, 0x0001c4e2, 0x20);
        }

        public static string GetString2743()
        {
            // Equal lengths of 0x20 in this and the previous accessor space the offsets evenly:
            // 0x1c4e2, 0x1c502, then 0x1c522.
            return ejr[0x0ab7] ?? ejs(0x0ab7, 0x0001c502, 0x20);
        }

        public static string GetString2744()
        {
            return ejr[0x0ab8] ?? ejs(0x0ab8, 0x0001c522, 0x22);
        }

        public static string GetString2745()
        {
            return ejr[0x0ab9] ?? ejs(0x0ab9, 0x0001c544, 0x22);
        }

        public static string GetString2746()
        {
            // 0x2d is 45, so 0x1c566 + 45 puts the following accessor's offset at 0x1c593.
            return ejr[0x0aba] ?? ejs(0x0aba, 0x0001c566, 0x2d);
        }

        public static string GetString2747()
        {
            return ejr[0x0abb] ?? ejs(0x0abb, 0x0001c593, 0x23);
        }

        public static string GetString2748()
        {
            return ejr[0x0abc] ?? ejs(0x0abc, 0x0001c5b6, 0x26);
        }

        public static string GetString2749()
        {
            return ejr[0x0abd] ?? ejs(0x0abd, 0x0001c5dc, 0x24);
        }

        public static string GetString2750()
        {
            // A short entry of length 4; its offset comes from 0x1c5dc + 0x24 = 0x1c600.
            return ejr[0x0abe] ?? ejs(0x0abe, 0x0001c600, 4);
        }

        public static string GetString2751()
        {
            return ejr[0x0abf] ?? ejs(0x0abf, 0x0001c604, 5);
        }

        public static string GetString2752()
        {
            return ejr[0x0ac0] ?? ejs(0x0ac0, 0x0001c609, 5);
        }

        public static string GetString2753()
        {
            // After three short entries of 4, 5 and 5, the offset reaches 0x1c60e, since 0x1c600 +
            // 4 + 5 + 5 = 0x1c60e.
            return ejr[0x0ac1] ?? ejs(0x0ac1, 0x0001c60e, 0x22);
        }

        public static string GetString2754()
        {
            return ejr[0x0ac2] ?? ejs(0x0ac2, 0x0001c630, 0x2c);
        }

        public static string GetString2755()
        {
            return ejr[0x0ac3] ?? ejs(0x0ac3, 0x0001c65c, 0x30);
        }

        public static string GetString2756()
        {
            // Length 0x34 is 52; 0x1c68c + 52 gives 0x1c6c0 for the next accessor.
            return ejr[0x0ac4] ?? ejs(0x0ac4, 0x0001c68c, 0x34);
        }

        public static string GetString2757()
        {
            return ejr[0x0ac5] ?? ejs(0x0ac5, 0x0001c6c0, 0x2b);
        }

        public static string GetString2758()
        {
            // Length 0x40 is 64; with offset 0x1c6eb the next accessor begins at 0x1c72b.
            return ejr[0x0ac6] ?? ejs(0x0ac6, 0x0001c6eb, 0x40);
        }

        public static string GetString2759()
        {
            return ejr[0x0ac7] ?? ejs(0x0ac7, 0x0001c72b, 5);
        }

        public static string GetString2760()
        {
            return ejr[0x0ac8] ?? ejs(0x0ac8, 0x0001c730, 0x29);
        }

        public static string GetString2761()
        {
            // Slot 0x0ac9 is 2761, matching the name; length 0x21 (33) carries the offset from
            // 0x1c759 to 0x1c77a.
            return ejr[0x0ac9] ?? ejs(0x0ac9, 0x0001c759, 0x21);
        }

        public static string GetString2762()
        {
            return ejr[0x0aca] ?? ejs(0x0aca, 0x0001c77a, 0x29);
        }

        public static string GetString2763()
        {
            return ejr[0x0acb] ?? ejs(0x0acb, 0x0001c7a3, 0x22);
        }

        public static string GetString2764()
        {
            return ejr[0x0acc] ?? ejs(0x0acc, 0x0001c7c5, 0x33);
        }

        public static string GetString2765()
        {
            // 0x46 is 70, so 0x1c7f8 + 70 = 0x1c83e, the offset used by the next accessor.
            return ejr[0x0acd] ?? ejs(0x0acd, 0x0001c7f8, 0x46);
        }

        public static string GetString2766()
        {
            return ejr[0x0ace] ?? ejs(0x0ace, 0x0001c83e, 0x59);
        }

        public static string GetString2767()
        {
            // One of the longer entries: 0x8a is 138, so the following offset is 0x1c897 + 0x8a =
            // 0x1c921.
            return ejr[0x0acf] ?? ejs(0x0acf, 0x0001c897, 0x8a);
        }

        public static string GetString2768()
        {
            return ejr[0x0ad0] ?? ejs(0x0ad0, 0x0001c921, 0x45);
        }

        public static string GetString2769()
        {
            return ejr[0x0ad1] ?? ejs(0x0ad1, 0x0001c966, 0x29);
        }

        public static string GetString2770()
        {
            // Slot 0x0ad2 is 2770; length 0x2d (45) moves the offset from 0x1c98f to 0x1c9bc.
            return ejr[0x0ad2] ?? ejs(0x0ad2, 0x0001c98f, 0x2d);
        }

        public static string GetString2771()
        {
            return ejr[0x0ad3] ?? ejs(0x0ad3, 0x0001c9bc, 0x31);
        }

        public static string GetString2772()
        {
            return ejr[0x0ad4] ?? ejs(0x0ad4, 0x0001c9ed, 0x48);
        }

        public static string GetString2773()
        {
            return ejr[0x0ad5] ?? ejs(0x0ad5, 0x0001ca35, 0x49);
        }

        public static string GetString2774()
        {
            // The length is written in decimal as 60, equal to 0x3c; 0x1ca7e + 60 gives the next
            // offset 0x1caba.
            return ejr[0x0ad6] ?? ejs(0x0ad6, 0x0001ca7e, 60);
        }

        public static string GetString2775()
        {
            return ejr[0x0ad7] ?? ejs(0x0ad7, 0x0001caba, 0x24);
        }

        public static string GetString2776()
        {
            return ejr[0x0ad8] ?? ejs(0x0ad8, 0x0001cade, 0x2c);
        }

        public static string GetString2777()
        {
            return ejr[0x0ad9] ?? ejs(0x0ad9, 0x0001cb0a, 0x68);
        }

        public static string GetString2778()
        {
            // Length 0x1c is 28, so 0x1cb72 + 28 = 0x1cb8e.
            return ejr[0x0ada] ?? ejs(0x0ada, 0x0001cb72, 0x1c);
        }

        public static string GetString2779()
        {
            return ejr[0x0adb] ?? ejs(0x0adb, 0x0001cb8e, 0x23);
        }

        public static string GetString2780()
        {
            // Decimal 18 is 0x12; 0x1cbb1 + 18 = 0x1cbc3, where the next, much longer entry
            // starts.
            return ejr[0x0adc] ?? ejs(0x0adc, 0x0001cbb1, 18);
        }

        public static string GetString2781()
        {
            // The longest entry in this run: 0x179 is 377, so 0x1cbc3 + 0x179 = 0x1cd3c opens the
            // next slot.
            return ejr[0x0add] ?? ejs(0x0add, 0x0001cbc3, 0x179);
        }

        public static string GetString2782()
        {
            return ejr[0x0ade] ?? ejs(0x0ade, 0x0001cd3c, 0x2c);
        }

        public static string GetString2783()
        {
            return ejr[0x0adf] ?? ejs(0x0adf, 0x0001cd68, 4);
        }

        public static string GetString2784()
        {
            // Length 0xfe is 254 and the next entry's 0x106 is 262; together they carry the offset
            // from 0x1cd6c to 0x1cf70.
            return ejr[0x0ae0] ?? ejs(0x0ae0, 0x0001cd6c, 0xfe);
        }

        public static string GetString2785()
        {
            return ejr[0x0ae1] ?? ejs(0x0ae1, 0x0001ce6a, 0x106);
        }

        public static string GetString2786()
        {
            return ejr[0x0ae2] ?? ejs(0x0ae2, 0x0001cf70, 9);
        }

        public static string GetString2787()
        {
            // A three-long entry; its offset is 0x1cf70 + 9 = 0x1cf79, and it ends where 0x1cf7c
            // begins.
            return ejr[0x0ae3] ?? ejs(0x0ae3, 0x0001cf79, 3);
        }

        public static string GetString2788()
        {
            return ejr[0x0ae4] ?? ejs(0x0ae4, 0x0001cf7c, 0x33);
        }

        public static string GetString2789()
        {
            return ejr[0x0ae5] ?? ejs(0x0ae5, 0x0001cfaf, 0x25);
        }

        public static string GetString2790()
        {
            return ejr[0x0ae6] ?? ejs(0x0ae6, 0x0001cfd4, 60);
        }

        public static string GetString2791()
        {
            // 0x35 is 53; 0x1d010 + 53 = 0x1d045 for the next accessor.
            return ejr[0x0ae7] ?? ejs(0x0ae7, 0x0001d010, 0x35);
        }

        public static string GetString2792()
        {
            return ejr[0x0ae8] ?? ejs(0x0ae8, 0x0001d045, 0x42);
        }

        public static string GetString2793()
        {
            return ejr[0x0ae9] ?? ejs(0x0ae9, 0x0001d087, 0x45);
        }

        public static string GetString2794()
        {
            return ejr[0x0aea] ?? ejs(0x0aea, 0x0001d0cc, 0x16);
        }

        public static string GetString2795()
        {
            // 0x37 is 55, so the offset steps from 0x1d0e2 to 0x1d119.
            return ejr[0x0aeb] ?? ejs(0x0aeb, 0x0001d0e2, 0x37);
        }

        public static string GetString2796()
        {
            return ejr[0x0aec] ?? ejs(0x0aec, 0x0001d119, 0x2f);
        }

        public static string GetString2797()
        {
            return ejr[0x0aed] ?? ejs(0x0aed, 0x0001d148, 0x37);
        }

        public static string GetString2798()
        {
            return ejr[0x0aee] ?? ejs(0x0aee, 0x0001d17f, 0x2e);
        }

        public static string GetString2799()
        {
            // Decimal 40 equals 0x28; 0x1d1ad + 40 = 0x1d1d5, the offset the next accessor uses.
            return ejr[0x0aef] ?? ejs(0x0aef, 0x0001d1ad, 40);
        }

        public static string GetString2800()
        {
            return ejr[0x0af0] ?? ejs(0x0af0, 0x0001d1d5, 0x6a);
        }

        public static string GetString2801()
        {
            return ejr[0x0af1] ?? ejs(0x0af1, 0x0001d23f, 0x61);
        }

        public static string GetString2802()
        {
            // Decimal 80 is 0x50, moving the offset from 0x1d2a0 to 0x1d2f0.
            return ejr[0x0af2] ?? ejs(0x0af2, 0x0001d2a0, 80);
        }

        public static string GetString2803()
        {
            return ejr[0x0af3] ?? ejs(0x0af3, 0x0001d2f0, 0x38);
        }

        public static string GetString2804()
        {
            return ejr[0x0af4] ?? ejs(0x0af4, 0x0001d328, 0x79);
        }

        public static string GetString2805()
        {
            return ejr[0x0af5] ?? ejs(0x0af5, 0x0001d3a1, 0x68);
        }

        public static string GetString2806()
        {
            // 120 is 0x78; 0x1d409 + 120 = 0x1d481.
            return ejr[0x0af6] ?? ejs(0x0af6, 0x0001d409, 120);
        }

        public static string GetString2807()
        {
            return ejr[0x0af7] ?? ejs(0x0af7, 0x0001d481, 0x5b);
        }

        public static string GetString2808()
        {
            return ejr[0x0af8] ?? ejs(0x0af8, 0x0001d4dc, 0x15);
        }

        public static string GetString2809()
        {
            return ejr[0x0af9] ?? ejs(0x0af9, 0x0001d4f1, 0x26);
        }

        public static string GetString2810()
        {
            // Slot 0x0afa is 2810; length 0x20 (32) takes the offset from 0x1d517 to 0x1d537.
            return ejr[0x0afa] ?? ejs(0x0afa, 0x0001d517, 0x20);
        }

        public static string GetString2811()
        {
            return ejr[0x0afb] ?? ejs(0x0afb, 0x0001d537, 0x30);
        }

        public static string GetString2812()
        {
            return ejr[0x0afc] ?? ejs(0x0afc, 0x0001d567, 0x55);
        }

        public static string GetString2813()
        {
            // 0x2e is 46; 0x1d5bc + 46 = 0x1d5ea.
            return ejr[0x0afd] ?? ejs(0x0afd, 0x0001d5bc, 0x2e);
        }

        public static string GetString2814()
        {
            return ejr[0x0afe] ?? ejs(0x0afe, 0x0001d5ea, 0x40);
        }

        public static string GetString2815()
        {
            return ejr[0x0aff] ?? ejs(0x0aff, 0x0001d62a, 0x2c);
        }

        public static string GetString2816()
        {
            // Slot 0x0b00 is 2816: the slot index crosses from 0x0aff to 0x0b00 and still matches
            // the method name one for one.
            return ejr[0x0b00] ?? ejs(0x0b00, 0x0001d656, 12);
        }

        public static string GetString2817()
        {
            return ejr[0x0b01] ?? ejs(0x0b01, 0x0001d662, 0x23);
        }

        public static string GetString2818()
        {
            return ejr[0x0b02] ?? ejs(0x0b02, 0x0001d685, 0x1b);
        }

        public static string GetString2819()
        {
            return ejr[0x0b03] ?? ejs(0x0b03, 0x0001d6a0, 0x4c);
        }

        public static string GetString2820()
        {
            // Length 7; 0x1d6a0 + 0x4c gave this offset, and 0x1d6ec + 7 = 0x1d6f3 gives the next.
            return ejr[0x0b04] ?? ejs(0x0b04, 0x0001d6ec, 7);
        }

        public static string GetString2821()
        {
            return ejr[0x0b05] ?? ejs(0x0b05, 0x0001d6f3, 0x19);
        }

        public static string GetString2822()
        {
            return ejr[0x0b06] ?? ejs(0x0b06, 0x0001d70c, 0x15);
        }

        public static string GetString2823()
        {
            return ejr[0x0b07] ?? ejs(0x0b07, 0x0001d721, 5);
        }

        public static string GetString2824()
        {
            // Decimal 11 is 0xb, so 0x1d726 + 11 = 0x1d731.
            return ejr[0x0b08] ?? ejs(0x0b08, 0x0001d726, 11);
        }

        public static string GetString2825()
        {
            return ejr[0x0b09] ?? ejs(0x0b09, 0x0001d731, 0x2f);
        }

        public static string GetString2826()
        {
            return ejr[0x0b0a] ?? ejs(0x0b0a, 0x0001d760, 13);
        }

        public static string GetString2827()
        {
            return ejr[0x0b0b] ?? ejs(0x0b0b, 0x0001d76d, 0x1f);
        }

        public static string GetString2828()
        {
            return ejr[0x0b0c] ?? ejs(0x0b0c, 0x0001d78c, 0x24);
        }

        public static string GetString2829()
        {
            // 0x2f is 47; 0x1d7b0 + 47 = 0x1d7df.
            return ejr[0x0b0d] ?? ejs(0x0b0d, 0x0001d7b0, 0x2f);
        }

        public static string GetString2830()
        {
            return ejr[0x0b0e] ?? ejs(0x0b0e, 0x0001d7df, 0x2a);
        }

        public static string GetString2831()
        {
            return ejr[0x0b0f] ?? ejs(0x0b0f, 0x0001d809, 0x26);
        }

        public static string GetString2832()
        {
            return ejr[0x0b10] ?? ejs(0x0b10, 0x0001d82f, 0x2d);
        }

        public static string GetString2833()
        {
            return ejr[0x0b11] ?? ejs(0x0b11, 0x0001d85c, 0x23);
        }

        public static string GetString2834()
        {
            // Length 0x2d (45) takes the offset from 0x1d87f to 0x1d8ac.
            return ejr[0x0b12] ?? ejs(0x0b12, 0x0001d87f, 0x2d);
        }

        public static string GetString2835()
        {
            return ejr[0x0b13] ?? ejs(0x0b13, 0x0001d8ac, 0x24);
        }

        public static string GetString2836()
        {
            return ejr[0x0b14] ?? ejs(0x0b14, 0x0001d8d0, 0x24);
        }

        public static string GetString2837()
        {
            // Three accessors in a row use length 0x24, so offsets step by 36: 0x1d8ac, 0x1d8d0,
            // 0x1d8f4, then 0x1d918.
            return ejr[0x0b15] ?? ejs(0x0b15, 0x0001d8f4, 0x24);
        }

        public static string GetString2838()
        {
            // 50 decimal is 0x32: 0x1d918 + 50 = 0x1d94a.
            return ejr[0x0b16] ?? ejs(0x0b16, 0x0001d918, 50);
        }

        public static string GetString2839()
        {
            return ejr[0x0b17] ?? ejs(0x0b17, 0x0001d94a, 8);
        }

        public static string GetString2840()
        {
            return ejr[0x0b18] ?? ejs(0x0b18, 0x0001d952, 7);
        }

        public static string GetString2841()
        {
            return ejr[0x0b19] ?? ejs(0x0b19, 0x0001d959, 0x2d);
        }

        public static string GetString2842()
        {
            return ejr[0x0b1a] ?? ejs(0x0b1a, 0x0001d986, 0x1b);
        }

        public static string GetString2843()
        {
            // 0x12 is 18; 0x1d9a1 + 18 = 0x1d9b3.
            return ejr[0x0b1b] ?? ejs(0x0b1b, 0x0001d9a1, 0x12);
        }

        public static string GetString2844()
        {
            return ejr[0x0b1c] ?? ejs(0x0b1c, 0x0001d9b3, 7);
        }

        public static string GetString2845()
        {
            return ejr[0x0b1d] ?? ejs(0x0b1d, 0x0001d9ba, 11);
        }

        public static string GetString2846()
        {
            return ejr[0x0b1e] ?? ejs(0x0b1e, 0x0001d9c5, 0x18);
        }

        public static string GetString2847()
        {
            return ejr[0x0b1f] ?? ejs(0x0b1f, 0x0001d9dd, 0x21);
        }

        public static string GetString2848()
        {
            // 0x2a is 42, so 0x1d9fe + 42 = 0x1da28.
            return ejr[0x0b20] ?? ejs(0x0b20, 0x0001d9fe, 0x2a);
        }

        public static string GetString2849()
        {
            return ejr[0x0b21] ?? ejs(0x0b21, 0x0001da28, 0x47);
        }

        public static string GetString2850()
        {
            return ejr[0x0b22] ?? ejs(0x0b22, 0x0001da6f, 6);
        }

        public static string GetString2851()
        {
            return ejr[0x0b23] ?? ejs(0x0b23, 0x0001da75, 0x30);
        }

        public static string GetString2852()
        {
            return ejr[0x0b24] ?? ejs(0x0b24, 0x0001daa5, 0x22);
        }

        public static string GetString2853()
        {
            // Length 7 moves the offset from 0x1dac7 to 0x1dace.
            return ejr[0x0b25] ?? ejs(0x0b25, 0x0001dac7, 7);
        }

        public static string GetString2854()
        {
            return ejr[0x0b26] ?? ejs(0x0b26, 0x0001dace, 6);
        }

        public static string GetString2855()
        {
            return ejr[0x0b27] ?? ejs(0x0b27, 0x0001dad4, 0x10);
        }

        public static string GetString2856()
        {
            return ejr[0x0b28] ?? ejs(0x0b28, 0x0001dae4, 0x2d);
        }

        public static string GetString2857()
        {
            return ejr[0x0b29] ?? ejs(0x0b29, 0x0001db11, 10);
        }

        public static string GetString2858()
        {
            // Slot 0x0b2a is 2858, and length 2 is the shortest in this file; 0x1db1b + 2 =
            // 0x1db1d.
            return ejr[0x0b2a] ?? ejs(0x0b2a, 0x0001db1b, 2);
        }

        public static string GetString2859()
        {
            return ejr[0x0b2b] ?? ejs(0x0b2b, 0x0001db1d, 0x19);
        }

        public static string GetString2860()
        {
            return ejr[0x0b2c] ?? ejs(0x0b2c, 0x0001db36, 0x25);
        }

        public static string GetString2861()
        {
            return ejr[0x0b2d] ?? ejs(0x0b2d, 0x0001db5b, 8);
        }

        public static string GetString2862()
        {
            return ejr[0x0b2e] ?? ejs(0x0b2e, 0x0001db63, 6);
        }

        public static string GetString2863()
        {
            // 0x51 is 81; 0x1db69 + 81 = 0x1dbba.
            return ejr[0x0b2f] ?? ejs(0x0b2f, 0x0001db69, 0x51);
        }

        public static string GetString2864()
        {
            return ejr[0x0b30] ?? ejs(0x0b30, 0x0001dbba, 0x34);
        }

        public static string GetString2865()
        {
            return ejr[0x0b31] ?? ejs(0x0b31, 0x0001dbee, 0x1c);
        }

        public static string GetString2866()
        {
            return ejr[0x0b32] ?? ejs(0x0b32, 0x0001dc0a, 11);
        }

        public static string GetString2867()
        {
            return ejr[0x0b33] ?? ejs(0x0b33, 0x0001dc15, 0x17);
        }

        public static string GetString2868()
        {
            return ejr[0x0b34] ?? ejs(0x0b34, 0x0001dc2c, 7);
        }

        public static string GetString2869()
        {
            // Slot 0x0b35 is 2869; 0x8b is 139, so 0x1dc33 + 0x8b = 0x1dcbe.
            return ejr[0x0b35] ?? ejs(0x0b35, 0x0001dc33, 0x8b);
        }

        public static string GetString2870()
        {
            return ejr[0x0b36] ?? ejs(0x0b36, 0x0001dcbe, 5);
        }

        public static string GetString2871()
        {
            return ejr[0x0b37] ?? ejs(0x0b37, 0x0001dcc3, 12);
        }

        public static string GetString2872()
        {
            return ejr[0x0b38] ?? ejs(0x0b38, 0x0001dccf, 9);
        }

        public static string GetString2873()
        {
            // Decimal 20 is 0x14; 0x1dcd8 + 20 = 0x1dcec.
            return ejr[0x0b39] ?? ejs(0x0b39, 0x0001dcd8, 20);
        }

        public static string GetString2874()
        {
            return ejr[0x0b3a] ?? ejs(0x0b3a, 0x0001dcec, 0x1c);
        }

        public static string GetString2875()
        {
            return ejr[0x0b3b] ?? ejs(0x0b3b, 0x0001dd08, 0x18);
        }

        public static string GetString2876()
        {
            return ejr[0x0b3c] ?? ejs(0x0b3c, 0x0001dd20, 0x1d);
        }

        public static string GetString2877()
        {
            return ejr[0x0b3d] ?? ejs(0x0b3d, 0x0001dd3d, 0x10);
        }

        public static string GetString2878()
        {
            return ejr[0x0b3e] ?? ejs(0x0b3e, 0x0001dd4d, 12);
        }

        public static string GetString2879()
        {
            // Length 10 takes the offset from 0x1dd59 to 0x1dd63.
            return ejr[0x0b3f] ?? ejs(0x0b3f, 0x0001dd59, 10);
        }

        public static string GetString2880()
        {
            return ejr[0x0b40] ?? ejs(0x0b40, 0x0001dd63, 4);
        }

        public static string GetString2881()
        {
            return ejr[0x0b41] ?? ejs(0x0b41, 0x0001dd67, 14);
        }

        public static string GetString2882()
        {
            return ejr[0x0b42] ?? ejs(0x0b42, 0x0001dd75, 4);
        }

        public static string GetString2883()
        {
            // Length 5 moves the offset from 0x1dd79 to 0x1dd7e.
            return ejr[0x0b43] ?? ejs(0x0b43, 0x0001dd79, 5);
        }

        public static string GetString2884()
        {
            return ejr[0x0b44] ?? ejs(0x0b44, 0x0001dd7e, 10);
        }

        public static string GetString2885()
        {
            return ejr[0x0b45] ?? ejs(0x0b45, 0x0001dd88, 11);
        }

        public static string GetString2886()
        {
            return ejr[0x0b46] ?? ejs(0x0b46, 0x0001dd93, 12);
        }

        public static string GetString2887()
        {
            // The last slot here is 0x0b47, or 2887; its length 5 ends the packed range at 0x1dd9f
            // + 5 = 0x1dda4.
            return ejr[0x0b47] ?? ejs(0x0b47, 0x0001dd9f, 5);
        }
    }
}
