/*
 * Holds sixteen typed values in public fields Item1 to Item16, set together by the constructor in
 * argument order and writable afterwards.
 */
namespace TLibs
{
    /// <summary>
    /// A record of sixteen values, serialized as fields Item1 to Item16.
    /// </summary>
    public class Tuple16<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>
    {
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;
        public T4 Item4;
        public T5 Item5;
        public T6 Item6;
        public T7 Item7;
        public T8 Item8;
        public T9 Item9;
        public T10 Item10;
        public T11 Item11;
        public T12 Item12;
        public T13 Item13;
        public T14 Item14;
        public T15 Item15;
        public T16 Item16;

        /// <summary>
        /// Each argument vN goes to ItemN; this is the only constructor, so every value must be
        /// given.
        /// </summary>
        public Tuple16(T1 v1, T2 v2, T3 v3, T4 v4, T5 v5, T6 v6, T7 v7, T8 v8, T9 v9, T10 v10, T11 v11, T12 v12, T13 v13, T14 v14, T15 v15, T16 v16)
        {
            Item1 = v1; Item2 = v2; Item3 = v3; Item4 = v4; Item5 = v5; Item6 = v6; Item7 = v7; Item8 = v8;
            Item9 = v9; Item10 = v10; Item11 = v11; Item12 = v12; Item13 = v13; Item14 = v14; Item15 = v15; Item16 = v16;
        }
    }
}
