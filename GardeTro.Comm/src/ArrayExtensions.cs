/*
 * Fills the first count slots of an array with one value, in place, and returns that same array so
 * calls can be chained.
 */
namespace GardeTro.Comm
{
    /// <summary>
    /// 数组扩展方法
    /// </summary>
    internal static class ArrayExtensions
    {
        /// <summary>
        /// 用指定值填充数组
        /// </summary>
        public static T[] Fill<T>(this T[] array, T value, int count)
        {
            for (int i = 0; i < count; i++)
            {
                array[i] = value;
            }
            return array;
        }
    }
}
