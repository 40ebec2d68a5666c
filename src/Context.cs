/*
 * Shared state for scroll list cells: a click callback taking a cell index, and the selected
 * index, where -1 means nothing is selected.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using FancyScrollView;
using SuperScrollView;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using UnityEngine.U2D;
using Object = UnityEngine.Object;
using Spine.Unity;
using Random = UnityEngine.Random;


public class Context
{
	public Action<int> OnCellClicked;
	public int SelectedIndex = -1;
}
