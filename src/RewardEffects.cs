/*
 * Plays reward animations. AddReward shows a cloned reward visual and can wait for a confirm
 * button. For currency rewards it then flies a trail effect to the resource's target, and finally
 * shrinks and destroys the visual. AddResource can also be called alone; it reads per-type
 * settings from RewardsMap, which Awake fills from RewardSettings. When the trail lands it spawns
 * an explosion, fires UpdateUICurrencyEvent on the profile bus and plays the sound. Trail tweens
 * are kept so StopAllActiveEffects can finish them at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.events;
using DG.Tweening;
using com.torvinex.unityui;
using UnityEngine;
using UnityEngine.Events;

public class RewardEffects : MonoBehaviour
{
    /// <summary>
    /// Keyed by resource type; a later setting with the same Type replaces an earlier one.
    /// </summary>
    public readonly Dictionary<ResourceType, RewardSetting> RewardsMap = new Dictionary<ResourceType, RewardSetting>();

    [Serializable]
    public class RewardSetting
    {
        public ResourceType Type;
        [Header("Positions")]
        public RectTransform Target;
        public RectTransform Origin;

        [Header("Prefabs")]
        public GameObject VFXTrailPrefab;
        public GameObject VFXExplodePrefab;

        [Header("Audio")]
        public string Sound;

        [Range(0, 1f)]
        public float BonusPathSeparation = 0.125f;
        public float BonusPathDelay = 0.1f;
    }
        
    [SerializeField]
    private RewardProxy rewardProxy;

    [SymbolVariable]
    [SerializeField]
    private ButtonSymbol confirmButtonOverride;
	[SymbolVariable]
	[SerializeField]
	private UIAnimSequence buttonTransitionInOverride;
	[SymbolVariable]
	[SerializeField]
	private UIAnimSequence buttonTransitionOutOverride;

    [SerializeField]
    private ButtonSymbol confirmButton;
	[SerializeField]
	private UIAnimSequence buttonTransitionIn;
	[SerializeField]
	private UIAnimSequence buttonTransitionOut;

	[SerializeField]
	private RewardSetting[] RewardSettings;

	/// <summary>
	/// When the override button is set, both transition properties switch to the override sequences
	/// as well, even if those are unassigned.
	/// </summary>
	private ButtonSymbol ConfirmButton
	{
		get { return confirmButtonOverride ? confirmButtonOverride : confirmButton; }
	}

	private UIAnimSequence ButtonTransitionIn
	{
		get
		{
			return confirmButtonOverride
				? buttonTransitionInOverride
				: buttonTransitionIn;
		}
	}

	private UIAnimSequence ButtonTransitionOut
	{
		get
		{
			return confirmButtonOverride
				? buttonTransitionOutOverride
				: buttonTransitionOut;
		}
	}

	/// <summary>
	/// Trail tweens added by AddResourceSequence and cleared by StopAllActiveEffects.
	/// </summary>
	List<Tween> activeEffects = new List<Tween>();
    
    private void Awake()
    {
        RefreshRewardsMap();
    }

    public void RefreshRewardsMap()
    {
        // Clearing first lets a re-run drop settings removed from the array.
        RewardsMap.Clear();
        foreach(var setting in RewardSettings)
        {
            RewardsMap[setting.Type] = setting;
        }
    }

	public void StopAllActiveEffects()
	{
		foreach (var effect in activeEffects)
		{
			// Complete jumps each tween to its end and runs its OnComplete, so the explosion, UI
			// event and sound fire immediately.
			effect.Complete();
		}

		activeEffects.Clear();
	}

    public IEnumerator AddReward(Reward reward, int playerLevelAtTimeOfReward, bool useConfirmButton)
    {
        // Without a proxy or a clone nothing is shown, and a currency reward is not animated
        // either.
        if(rewardProxy == null)
        {
            yield break;
        }
        GameObject rewardGameObject = rewardProxy.CloneInner(reward);
        if(rewardGameObject == null)
        {
            yield break;
        }
		rewardGameObject.transform.SetParent(transform, true);

        if(!rewardGameObject.gameObject.activeSelf)
        {
            rewardGameObject.SetActive(true);
        }

	    var confirmClicked = false;

		if (ConfirmButton && useConfirmButton)
		{
		    if (ButtonTransitionOut && ButtonTransitionOut.Sequence != null)
		    {
                // Snaps a running out-transition to its end so it cannot hide the button after it
                // is shown again.
                ButtonTransitionOut.Sequence.Complete(true);
		    }

		    ConfirmButton.gameObject.SetActive(true);
			if (ButtonTransitionIn)
		    {
		        ButtonTransitionIn.OnTriggerSequence();
		    }
		    // The this check ignores a click after the component is destroyed; the loop polls the
		    // flag once per frame.
		    ConfirmButton.SetOnClick(() => { if (this) { confirmClicked = true; } });
			while (!confirmClicked)
			{
				yield return null;
			}

		    // Clears the handler so later clicks do nothing.
		    ConfirmButton.SetOnClick(null);

            if (ButtonTransitionOut)
            {
				ButtonTransitionOut.OnTriggerSequence();
                // The button is hidden only after the out-transition finishes.
                ButtonTransitionOut.Sequence.OnComplete(() =>
                {
                    ConfirmButton.gameObject.SetActive(false);
                });
            }
            else
            {
                ConfirmButton.gameObject.SetActive(false);
		    }
        }

        UIAnimSequence uiAnim = rewardGameObject.GetComponent<UIAnimSequence>();
        // Waits for the reward's own animation. Without one, it waits three seconds unless the
        // player already confirmed.
        if(uiAnim != null)
        {
            while(uiAnim && uiAnim.IsPlaying())
            {
                yield return null;
            }
        }
        else if (!confirmClicked)
        {
            yield return new WaitForSeconds(3);
        }

        CurrencyReward currencyReward = reward as CurrencyReward;
        if(currencyReward != null && currencyReward.Currency != null)
        {
            // The amount is adjusted for the level at reward time, and the bonus is computed from
            // that adjusted amount.
            int modifiedRewardAmount = RewardUtil.GetModifiedRewardAmount(currencyReward, playerLevelAtTimeOfReward);
            int bonusAmount = App.Instance.Profile.Buffs.GetPermanentBonusResourceAmount(currencyReward.Currency.type, 
                modifiedRewardAmount);
            
            var origin = rewardGameObject.transform as RectTransform;
            // This yields only until the trail launches, since AddResourceSequence ends after
            // creating its tween.
            yield return AddResource(new RewardEffectParameters(currencyReward.Currency.type, 
                modifiedRewardAmount, bonusAmount, 0, 0.65f, origin));
        }

        // Shrinks over 0.25 seconds, then destroys; the loop below holds the caller until the
        // object is gone.
        rewardGameObject.transform.DOScale(0, 0.25f).OnComplete(() =>
        {
            DestroyObject(rewardGameObject);
        });

        while (rewardGameObject)
        {
            yield return null;
        }
    }

	public struct RewardEffectParameters
	{
		public ResourceType ResourceType;
		public int Amount;
		public int BonusAmount;
		public float Delay;
		public float Duration;
		public RectTransform Origin;
        public RectTransform Target;
        public bool AutoUpdateUi;

	    /// <summary>
	    /// Defaults: no bonus, no delay, a 0.65 second flight, endpoints from the setting, and the
	    /// UI update on.
	    /// </summary>
	    public RewardEffectParameters(ResourceType resourceType, int amount, int bonusAmount = 0, 
            float delay = 0f, float duration = 0.65f, RectTransform origin = null, RectTransform target = null, 
            bool autoUpdateUI = true)
	    {
	        ResourceType = resourceType;
			this.Amount = amount;
			this.BonusAmount = bonusAmount;
            this.Delay = delay;
            this.Duration = duration;
            this.Origin = origin;
	        this.Target = target;
	        AutoUpdateUi = autoUpdateUI;
	    }
	}

	public Coroutine AddResource(RewardEffectParameters rewardEffectParameters)
    {
        // Returns the Coroutine so callers can yield until the delay passes and the trail is
        // launched.
        return this.StartProfiledCoroutine("AddResource", AddResourceSequence(rewardEffectParameters));
    }

    private IEnumerator AddResourceSequence(RewardEffectParameters parameters)
    {
        // Ends quietly for NONE, for types without a setting, or for a null entry.
        if(parameters.ResourceType == ResourceType.NONE) { yield break;}
        ResourceType type = parameters.ResourceType;
        RewardSetting rewardSetting = null;
        if(!RewardsMap.TryGetValue(type, out rewardSetting)) { yield break; }
        if(rewardSetting == null) { yield break; }
        
        // Explicit endpoints win over the setting's. The parameters value is a struct copy, so the
        // caller's value is unchanged.
        if(parameters.Origin == null)
        {
            parameters.Origin = rewardSetting.Origin;
        }
        if(parameters.Target == null)
        {
            parameters.Target = rewardSetting.Target;
        }

        // Both prefabs and both endpoints must exist; otherwise nothing plays and no UI event is
        // fired.
        if(rewardSetting.VFXTrailPrefab == null 
            || rewardSetting.VFXExplodePrefab == null
            || parameters.Target == null
            || parameters.Origin == null)
        {
            yield break;
        }

        // Main springboard
        yield return new WaitForSeconds(parameters.Delay);

        var activeVFX = Instantiate(rewardSetting.VFXTrailPrefab, transform, false);
        
        var activeAutoKill = activeVFX.AddComponent<AutoKillParticles>();

        activeVFX.transform.position = parameters.Origin.position;

        // Target position is read once here, so the trail does not follow a target that moves
        // during the flight.
        var tween = activeVFX.transform.DOMove(parameters.Target.position, parameters.Duration)
            .SetEase(Ease.InQuad).OnComplete(() =>
        {
            Explode(rewardSetting.VFXExplodePrefab, parameters.Target.position);
            
            // With AutoUpdateUi off, the explosion and sound still play but no currency event is
            // sent.
            if (parameters.AutoUpdateUi)
            {
                App.Instance.Profile.EventBus.Fire(new UpdateUICurrencyEvent()
                {
                    resourceType = parameters.ResourceType,
                    delta = parameters.Amount,
                    bonusDelta = parameters.BonusAmount,
                });
            }

            App.Instance.Sound.Play(rewardSetting.Sound);
            // Stops the AutoKillParticles component added to the trail once it lands.
            activeAutoKill.Stop();
        });

		// The coroutine ends here, before the flight lands.
		activeEffects.Add(tween);
	}

    private void Explode(GameObject explodeVFX, Vector3 position)
    {
        if(explodeVFX != null)
        {
            // Created under this transform without keeping world position, then moved to the
            // landing point.
            var activeParticleSystem = Instantiate(explodeVFX, transform, false);

            activeParticleSystem.transform.position = position;
            activeParticleSystem.AddComponent<AutoKillParticles>();
        }
    }
}
