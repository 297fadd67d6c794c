using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace com.torvinex.pangolin.ui
{
	public static class CountScoreExtensions
	{
		/// <summary>
		/// Counts the label from one value to another in the format, and fills the progress image
		/// against the cap while it counts; a cap of -1 leaves the fill alone.
		/// </summary>
		public static Tweener DoCountScore(this Text label, long from, long to, float duration, string format,
			bool useCommas, Image progress, int cap)
		{
			return DOTween.To(() => from, value =>
			{
				var amount = (long)Math.Round(value);
				label.text = string.Format(format, useCommas ? ScoreTracker.GetCommaShortenedScore(amount) : amount.ToString());
				if (progress && cap > 0)
				{
					progress.fillAmount = (float)amount / cap;
				}
			}, to, duration);
		}
	}

	/// <summary>
	/// A pop-up number over a counter, showing what was added.
	/// </summary>
	public class TextExplosion : MonoBehaviour
	{
		public Text Label;

		public void Setup(int amount)
		{
			this.Label.text = "+" + amount;
		}
	}
}
