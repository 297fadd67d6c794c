/*
 * Fills a pooled UI badge for a timed boost with a bonus text, an optional duration text and an
 * icon. The resource overload shows a percent bonus and the resource's sprite. The tag overload
 * shows the tag's description and icon. Set(PlayerBuffTemplate) chooses between them. Each label
 * and image reference is null-checked, so any may be left unassigned.
 */
using com.torvinex.pangolin.config;
using System;
using UnityEngine;
using com.torvinex.utils;
using com.torvinex.unityui;
using UnityEngine.UI;

public class ResourceBoostSymbol : MonoBehaviour, IPoolableGameObject, UISymbolic
{	
    public PooledGameObject PooledObject { get; private set; }
    GameObject IPoolableGameObject.gameObject { get { return base.gameObject; } }
    
    [SerializeField]
    protected Text BoostAmountLabel;
    [SerializeField]
    protected Text BoostDurationLabel;
    [SerializeField]
    protected Image ResourceIcon;

    private void Awake()
    {
        // Adds the pooling component only when the object lacks one.
        PooledObject = gameObject.AddMissingComponent<PooledGameObject>();
    }

    #region IPoolableGameObject
    public void OnPoolAwake()
    {

    }

    public void OnPoolSleep()
    {

    }
    #endregion

    public void Set(ResourceType type, int bonusPercent, TimeSpan duration)
    {
        if (BoostAmountLabel)
        {
            BoostAmountLabel.text = NumberUtil.TranBonusPercent(bonusPercent);
        }

        if (BoostDurationLabel)
        {
            // A zero or negative duration hides the label by both its active state and its enabled
            // flag. The text is still written, so it is current whenever the label shows.
            BoostDurationLabel.SetActiveIfExists(duration.Ticks > 0);
            BoostDurationLabel.text = Lang.Tran("resource-boost-for-duration",  "Duration", DateUtils.CreateShortTimeSpanString(duration, string.Empty), "for [Duration]");
            BoostDurationLabel.enabled = duration.Ticks > 0;
        }

		if (ResourceIcon) 
		{
			ResourceIcon.sprite = GameConfigHandler.Instance.GetResourceSprite(type);
        }
    }

	public void Set(Tag tag, TimeSpan duration)
	{
        if (BoostAmountLabel)
        {
            BoostAmountLabel.text = Lang.Tran(tag.desc);
        }

        if (BoostDurationLabel)
        {
            BoostDurationLabel.SetActiveIfExists(duration.Ticks > 0);
            // Same pattern as the resource overload, but with the buff text key and a bare
            // [Duration] placeholder.
            BoostDurationLabel.text = Lang.Tran("player-buff-for-duration", "Duration", DateUtils.CreateShortTimeSpanString(duration, string.Empty), "[Duration]");
            BoostDurationLabel.enabled = duration.Ticks > 0;
        }

		if (ResourceIcon) 
		{
			// Loads the icon from the tag's own path rather than the resource sprite table.
			ResourceIcon.sprite = ResourceCache.Load<Sprite> (tag.icon);
        }
	}

    internal void Set(PlayerBuffTemplate playerBuff)
    {
        // A nonzero key recharge bonus wins and is shown as a SoftCurrency2 percent.
        if (playerBuff.KeyRechargeRateBonusPercent != 0)
        {
            Set(ResourceType.SoftCurrency2, playerBuff.KeyRechargeRateBonusPercent, 
                TimeSpan.FromSeconds(playerBuff.DurationSeconds));
        }
        else if(playerBuff.Tag != null && playerBuff.Tag == GameConfigHandler.Instance.GlobalConfig.TimedBoostBuffTag)
        {
            Set(playerBuff.Tag, TimeSpan.FromSeconds(playerBuff.DurationSeconds));
        }
    }
}
