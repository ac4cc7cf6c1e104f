/*
 * Sorts a product list in place with heap sort and returns the same list instance. Each product is
 * ranked by the integer quotient of the search text length over its cn_py length.
 */
using System.Collections.Generic;
using lorverel.module.product.model;

namespace lorverel.util
{
    public class HeapSortWay
    {
        public static List<Product> Sort(List<Product> array, string input)
        {
            var n = array.Count;
            // 构建最大堆
            BuildMaxHeap(array, n, input);

            //执行堆排序
            for (int i = n - 1; i > 0; i--)
            {
                // Moves the current root to the sorted tail and rebuilds the heap over the first i
                // items.
                Swap(array, 0, i);
                Heapify(array, i, 0, input);
            }
            return array;
        }

        private static void BuildMaxHeap(IList<Product> array, int n, string input)
        {
            for (int i = n / 2 - 1; i >= 0; i--)
            {
                Heapify(array, n, i, input);
            }
        }

        private static void Heapify(IList<Product> array, int n, int i, string input)
        {
            while (true)
            {
                var largest = i;
                var left = 2 * i + 1;
                var right = 2 * i + 2;
                var l = input.Length;
                // A child counts as larger when its quotient is smaller. With an input of length
                // 4, a cn_py of length 2 gives 2 and one of length 8 gives 0, so the length-8
                // product rises. The sort loop moves such products to the end, leaving higher
                // quotients (shorter cn_py) first. Products with an empty cn_py are never chosen
                // and never displaced.
                if (left < n && array[left].cn_py.NotEmpty() && array[largest].cn_py.NotEmpty() && (l / array[left].cn_py.Length) < (l / array[largest].cn_py.Length))
                {
                    largest = left;
                }
                if (right < n && array[right].cn_py.NotEmpty() && array[largest].cn_py.NotEmpty() && (l / array[right].cn_py.Length) < (l / array[largest].cn_py.Length))
                {
                    largest = right;
                }
                if (largest != i)
                {
                    Swap(array, i, largest);
                    i = largest;
                    continue;
                }
                break;
            }
        }

        private static void Swap(IList<Product> array, int i, int j)
        {
            Product temp = array[i];
            array[i] = array[j];
            array[j] = temp;
        }
    }
}
