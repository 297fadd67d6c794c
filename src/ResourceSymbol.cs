/*
 * Displays one resource amount on a UI symbol, optionally tracking a profile resource live and
 * animating increases. OnEnable subscribes to profile load, buff and language events, then Setup
 * binds the current profile, hooks its resource Changed event for AutoTrackResource and refreshes
 * the bonus badge. Each Set updates the name and icon at once but queues the amount update on the
 * sequence runner as UpdateAmountSequence. lastAmount carries the shown value between those
 * sequences and decides whether to count up or set directly.
 */
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.ui;
using com.torvinex.unityui;
using com.torvinex.utils;
using DG.Tweening;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ResourceSymbol : MonoBehaviour, IPoolableGameObject, UISymbolic, UISymbolLiveUpdatable
{
    public PooledGameObject PooledObject { get; private set; }
    GameObject IPoolableGameObject.gameObject { get { return base.gameObject; } }

    [UISymbolField]
    public ResourceType AutoTrackResource;
    [UISymbolField]
    public float TallyDuration;
    [UISymbolField]
    public float TallyDelay;
    [UISymbolField]
    public bool TallyPop;

    [UISymbolField]
    [SerializeField]
    private TextExplosion addedVfxPrefab;

    [SerializeField]
    [UISymbolField]
    private TextExplosion bonusAddedVfxPrefab;
    [SerializeField]
    private Transform bonusAddedVfxSpawnLocation;

    [SerializeField]
    [UISymbolField]
    private bool showAvailableCapacity = false;


    [SerializeField]
    protected Text NameAndAmountLabel;
    [SerializeField]
    protected Text AmountLabel;
    [SerializeField]
    protected Image ResourceIcon;
    [SerializeField]
    private Image resourceProgress;
    
    [UISymbolField]
    public ResourceType BonusResource;
    [SerializeField]
    private UIAnimSequence bonusActivated;
    [SerializeField]
    private UIAnimSequence bonusFinished;
    [SerializeField]
    private Text[] bonusAmounts;

    [UISymbolField]
    [SerializeField]
    private float BonusDelay;

    
    /// <summary>
    /// Remembered so a language change can redraw. lastAmount is both the tally start point and the
    /// value written only inside UpdateAmountSequence.
    /// </summary>
    private ResourceType lastType;
    private long lastAmount;

    [SerializeField]
    private bool BlurredIcon;

    private PangolinCoroutineRunner coroutineRunner;

    /// <summary>
    /// Activated with coroutineRunner in OnEnable; queued amount updates run through it.
    /// </summary>
    SequenceRunner sequenceRunner = new SequenceRunner();

    protected PlayerProfile Profile;

    #region Lifecycle
    protected virtual void Awake()
    {
        this.PooledObject = gameObject.AddMissingComponent<PooledGameObject>();
        // Coroutine host handed to the sequence runner in OnEnable.
        coroutineRunner = gameObject.AddComponent<PangolinCoroutineRunner>();
    }

    void OnEnable()
    {
        App.Instance.ProfileUtil.CurrentProfileBus.AddListener<com.torvinex.pangolin.events.LoadEvent>(
            HandleLoadEvent
        );
        App.Instance.ProfileUtil.CurrentProfileBus.AddListener<com.torvinex.pangolin.events.BuffsChangedEvent>(
            HandleBuffsChanged
        );
        DeviceSettings.LanguageChanged += OnLanguageChange;
        Setup(App.Instance.Profile);
        sequenceRunner.Activate(coroutineRunner);
    }

    void OnDisable()
    {
        App.Instance.ProfileUtil.CurrentProfileBus.RemoveListener<com.torvinex.pangolin.events.LoadEvent>(
            HandleLoadEvent
        );
        App.Instance.ProfileUtil.CurrentProfileBus.RemoveListener<com.torvinex.pangolin.events.BuffsChangedEvent>(
            HandleBuffsChanged
        );
        DeviceSettings.LanguageChanged -= OnLanguageChange;
        // Only the resource subscription is dropped; Profile stays set.
        RemoveAutoTrack();
    }

    #endregion

    #region Language

    private void OnLanguageChange(string language)
    {
        // Redraws with zero deltas. Because amount then equals lastAmount, UpdateAmountSequence
        // takes the direct-set branch and no tally plays.
        Set(lastType, (int)lastAmount, 0, 0);
    }

    #endregion

    #region Logic

    private void RemoveAutoTrack()
    {
        // Setup subscribes only when a resource is tracked, and Profile is null before the first
        // Setup, so both are checked.
        if (AutoTrackResource != ResourceType.NONE && Profile != null)
        {
            Profile.Resources.Changed -= HandleProfileChanged;
        }
    }

    private void HandleLoadEvent(com.torvinex.pangolin.events.LoadEvent load)
    {
        Setup(load.profile);
    }

    void HandleBuffsChanged(com.torvinex.pangolin.events.BuffsChangedEvent obj)
    {
        AutoUpdateBonusFromProfile();
    }

    private void Setup(PlayerProfile playerProfile)
    {
        // Detaches from the previous profile before replacing it, so a load event does not leave
        // the handler on two profiles.
        RemoveAutoTrack();
        Profile = playerProfile;

        if (AutoTrackResource != ResourceType.NONE)
        {
            AutoUpdateFromProfile(AutoTrackResource);
        }

        AutoUpdateBonusFromProfile();
    }

    private void AutoUpdateBonusFromProfile()
    {
        // Symbols without a bonus badge skip buff handling entirely.
        if (!bonusActivated)
        {
            return;
        }

        // Only the permanent bonus counts. Example: a 50 percent bonus passes (50 + 100) / 100 =
        // 1.5 as the multiplier to format.
        var bonusPercent = Profile.Buffs.GetPermanentBonusForResource(BonusResource);
        bool isBonusActive = bonusPercent > 0;
        bonusActivated.SetActiveIfExists(isBonusActive);

        if (isBonusActive && bonusAmounts != null)
        {
            foreach (var text in bonusAmounts)
            {
                if (text)
                {
                    text.text = Lang.Tran("times-number", "Number", 
                        StringUtils.AddCommasToFloat((bonusPercent + 100f) / 100 , 0),
                        "x[Number]");
                }
            }
        }
    }

    private void AutoUpdateFromProfile(ResourceType type)
    {
        AutoTrackResource = type;
        Profile.Resources.Changed.AddUnique(HandleProfileChanged);
        // First draw has no delta and lastAmount is still 0, so the amount is set directly.
        Set(AutoTrackResource, Profile.Resources.Get(AutoTrackResource));
    }
    
    protected virtual void HandleProfileChanged(ResourceType type, int total, int delta)
    {
        // The Changed event reports every resource type; only the tracked one is shown.
        if(type == AutoTrackResource)
        {
            Set(AutoTrackResource, total, delta);
        }
    }

    /// <summary>
    /// lastType changes here, while lastAmount changes only when the queued sequence runs.
    /// </summary>
    public virtual void Set(ResourceType type, int amount, int delta = 0, int bonusDelta = 0)
    {
        lastType = type;

        if (NameAndAmountLabel)
        {
            NameAndAmountLabel.text = GameConfigHandler.Instance.GetResourceName(type) + ": " + amount;
        }

        if (ResourceIcon)
        {
			if (BlurredIcon != true) 
			{
                ResourceIcon.sprite = GameConfigHandler.Instance.GetResourceSprite(type);
			} 
			else 
			{
				ResourceIcon.sprite = GameConfigHandler.Instance.GetBlurredResourceSprite(type);
			}
        }

        if (AmountLabel)
        {
            // The values go in as queue arguments, so each queued run sees the values of its own
            // call.
            sequenceRunner.QueueAppend((type2, amount2, delta2, bonusDelta2) 
                => UpdateAmountSequence(type2, amount2, delta2, bonusDelta2), type, amount, delta, bonusDelta);
        }
    }

    /** Animations **/

    IEnumerator UpdateAmountSequence(ResourceType type, int amount, int delta, int bonusDelta)
    {
        string format = "{0}";
        // A value of -1 means no cap, which turns off both the /cap suffix and the progress fill.
        int cap = -1;
        if (showAvailableCapacity)
        {
            PlayerProfile profile = App.Instance.Profile;
            cap = profile.Resources.GetCap(type);
            // HACK: From a UI perspective, we want to display the whole cost
            // Keys are the only resource that spans multiple events and there's no UI for key boosters; the UI cost is 
            //  meant to display Turbo or other cost items rather than just Keys, which is something that phase of the
            //  event will handle for you.
            if (type == ResourceType.EventCurrency1)
            {
                var shopItemTemplates = profile.Shop.GetActiveShopItems();

                // Uses the first active shop item priced in this currency; with none, the resource
                // cap stays.
                var shopItem = shopItemTemplates.FirstOrDefault(s => s.Cost != null && s.Cost.type == type);

                if (shopItem != null)
                {
                    cap = shopItem.Cost.amount;
                }
            }

            if (cap != -1)
            {
                // Example: cap 5 makes the format {0}<size=30>/5</size>, so 3 shows as 3/5 with a
                // smaller suffix.
                format = "{0}" + string.Format("<size=30>/{0}</size>", cap);
            }
        }

		// Counts up only on an increase from a nonzero shown value with a positive TallyDuration.
		// First values, decreases and equal values use the else branch.
		if(lastAmount != 0 && amount > lastAmount && TallyDuration > 0)
        {
            // Counts from the old value to amount minus the bonus; the bonus part is counted
            // separately below. Example: shown 100, amount 160, bonusDelta 20 counts 100 to 140,
            // then later 140 to 160.
            AmountLabel.DoCountScore(lastAmount, amount - bonusDelta, TallyDuration, format,
                    true, resourceProgress, cap).SetDelay(TallyDelay);
            // Recorded right away as the full total, bonus included.
            lastAmount = amount;
            if (addedVfxPrefab)
            {
                TextExplosion addedVfx = Instantiate(addedVfxPrefab, transform);
                addedVfx.Setup(delta);
            }
            // The sequence waits out the first count before the pop and bonus steps.
            yield return new WaitForSeconds(TallyDuration);

            if (TallyPop)
            {
                // Pops the symbol to 125 percent and eases back to full size over 0.45 seconds.
                transform.localScale = Vector3.one * 1.25f;
                transform.DOScale(Vector3.one, 0.45f);
            }

            if (bonusDelta > 0)
            {
                yield return new WaitForSeconds(BonusDelay);

                // Second count from base to full amount, without the TallyDelay of the first.
                AmountLabel.DoCountScore(amount - bonusDelta, amount, TallyDuration, format,
                    true, resourceProgress, cap);

                if (bonusActivated)
                {
                    bonusActivated.OnTriggerSequence();
                }

                if (bonusAddedVfxPrefab)
                {
                    var vfx = Instantiate(bonusAddedVfxPrefab, transform);
                    // Falls back to the symbol's own position when no spawn point is set.
                    vfx.transform.position = (bonusAddedVfxSpawnLocation ? bonusAddedVfxSpawnLocation : transform).position;
                    vfx.transform.localScale = Vector3.one;
                    vfx.Setup(bonusDelta);
                }

                if (bonusFinished)
                {
                    yield return new WaitForSeconds(TallyDuration);

                    bonusFinished.OnTriggerSequence();
                }
            }
        }
        else
        {
            // Direct set. Example: 3 against cap 5 gives fill 0.6; without a cap the fill is 0.
            AmountLabel.text = String.Format(format, ScoreTracker.GetCommaShortenedScore(amount));
            if (resourceProgress)
            {
                resourceProgress.fillAmount = cap != -1 ? (float)amount / cap : 0f;
            }
			lastAmount = amount;
		}
    }

	public void OnSymbolUpdated()
    {
        if (AutoTrackResource != ResourceType.NONE)
        {
            // Redraws a tracked resource with a fixed sample amount of 1000000 instead of the
            // profile value.
            Set(AutoTrackResource, 1000000);
        }
    }

    #endregion
    
    #region IPoolableGameObject
    public void OnPoolAwake()
    {
    }

    public void OnPoolSleep()
    {
    }
    #endregion
}
