/*
 * Breadth-first search over a row-major grid of cards, stepping up, down, left or right only
 * through cells whose card is non-null and of the allowed attribute type, and returning the first
 * shortest path found. The search buffers are static and shared between calls, so calls must not
 * run concurrently or nest, and grids above 64 cells return null.
 */
using System.Collections.Generic;

namespace Utility
{
	public static class Pathfinder
	{
		private const int MaxGridSize = 64;
		private static readonly bool[]   _visited = new bool[MaxGridSize];
		private static readonly int[]   _prev    = new int[MaxGridSize];
		private static readonly Queue<int> _queue = new Queue<int>(MaxGridSize);

		/// <summary>
		/// 由左到右（仅 X 方向）+ 上下（Y 方向）
		/// 在 widthSize 行式卡片阵列中，求从 start 到 target 的最短路径（节点 = 卡片位置），
		/// 且路径上的方格类型需与指定类型 allowedType 一致。
		/// <para>
		/// 约定：
		/// <list type="bullet">
		/// <item>上下左右为相邻（曼哈顿距离 1）。</item>
		/// <item>start/target 本格卡片需与 allowedType 一致，否则无法移动（返回 null）。</item>
		/// <item>滑块可经过的格需与 allowedType 一致，不符则不可达该格。</item>
		/// </list>
		/// </para>
		/// </summary>
		/// <param name="cards">一维卡片阵列，长度需看是否为 widthSize 的倍数。</param>
		/// <param name="width">区域如果是5X5，横着5格固定，这个值代表5格。</param>
		/// <param name="start">起点下标（一维索引）。</param>
		/// <param name="target">终点下标（一维索引）。</param>
		/// <param name="allowedType">允许的 AttributesType，路径上可经过的格的 AttributesType 必须等于此值。</param>
		/// <param name="selectIndexList">过滤的卡片位置。</param>
		/// <returns>
		/// 从起点到终点的路径下标序列（含起点与终点）；无法到达或参数无效时返回 null。
		/// </returns>
		public static List<int> ShortestXPathOnlyX(
			IList<CardInfo> cards,
			int width,
			int start,
			int target,
			int allowedType,
			IList<int> selectIndexList = null)
		{
			int n = cards?.Count ?? 0;
			if (n == 0 || width <= 0 || n % width != 0)
			{
				return null;
			}

			if (start < 0 || start >= n || target < 0 || target >= n || n > MaxGridSize)
				return null;

			int height = n / width;

			HashSet<int> consumedSet = null;
			// Selected indices act as walls, except that the most recently selected one is freed
			// when it is the start, so a path can extend from the end of the current selection.
			if (selectIndexList != null && selectIndexList.Count > 0)
			{
				consumedSet = new HashSet<int>(selectIndexList);
				int selectLast = selectIndexList[selectIndexList.Count - 1];
				if (start == selectLast)
					consumedSet.Remove(start); 
			}

			if (cards[start] == null || cards[target] == null)
				return null;
			if (cards[start].AttributesType != allowedType || cards[target].AttributesType != allowedType)
				return null;
			if (start == target)
				return new List<int> { start };

			// Only the first n entries are reset, which is all the search reads.
			for (int idx = 0; idx < n; idx++)
			{
				_visited[idx] = false;
				_prev[idx] = -1;
			}

			_queue.Clear();
			_visited[start] = true;
			_queue.Enqueue(start);

			// Direction pairs: left, right, up, down.
			int[] directionRow = { 0, 0, -1, 1 };
			int[] directionCol = { -1, 1, 0, 0 };

			while (_queue.Count > 0)
			{
				int curByOneStep = _queue.Dequeue();
				// Row-major: with width 5, index 7 is row 1, column 2.
				int currentRow = curByOneStep / width;
				int currentCol = curByOneStep % width;

				for (int dir = 0; dir < 4; dir++)
				{
					int nextRow = currentRow + directionRow[dir];
					int nextCol = currentCol + directionCol[dir];
					if (nextRow < 0 || nextRow >= height || nextCol < 0 || nextCol >= width)
						continue;

					int nextIndex = nextRow * width + nextCol;
					if (_visited[nextIndex])
						continue;
					
					if (consumedSet != null && consumedSet.Contains(nextIndex))
						continue;
					
					CardInfo next = cards[nextIndex];
					if (next == null || next.AttributesType != allowedType)
						continue;

					// Cells are marked when enqueued, so each is queued at most once and its first
					// predecessor lies on a shortest route.
					_visited[nextIndex] = true;
					_prev[nextIndex] = curByOneStep;

					if (nextIndex == target)
					{
						List<int> path = new List<int>();
						int t = target;
						// Walks predecessors back to start, whose entry is -1, then reverses: with
						// width 3, start 0 and target 2, this gives 0, 1, 2.
						while (t != -1)
						{
							path.Add(t);
							t = _prev[t];
						}
						path.Reverse();
						return path;
					}

					_queue.Enqueue(nextIndex);
				}
			}

			return null;
		}
	}

}
