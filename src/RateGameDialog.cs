/*
 * Runs the second step of a rating prompt. Activate picks a positive or negative message and
 * stores the choice. OnYes then grants the configured rating reward and branches on that stored
 * flag: it either opens the store rating address or a prefilled feedback mail, plays the reward
 * effect, waits and closes. Activate must run before OnYes. SendMail builds the mailto URI with
 * percent-escaped subject and body.
 */
using System.Collections;
using com.torvinex.pangolin.config;
using UnityEngine;
using UnityEngine.UI;

public class RateGameDialog : BaseDialog
{
    /// <summary>
    /// Passed as the reward effect's start delay, then waited again after the effect coroutine
    /// returns, before Close.
    /// </summary>
    public const float kRewardDelay = 0.5f;

    public Text BubbleText;
    public RewardEffects RewardEffects;

    /// <summary>
    /// Set only by Activate; chooses between RatingProcess and FeedbackProcess in OnYes.
    /// </summary>
    private bool IsGoodCandidateToRate;

    protected override bool CanCloseFromEscKey { get { return true; } }
    

    internal void Activate(bool isGoodCandidateToRate)
    {
        IsGoodCandidateToRate = isGoodCandidateToRate;

        if (IsGoodCandidateToRate)
        {
            BubbleText.text = Lang.Tran("rate-game-positive", "Great! You can tell others to join the party! I'll give you a few Gems for the effort!");
        }
        else
        {
            BubbleText.text = Lang.Tran("rate-game-negative", "Sad to hear that... Drop me a mail and we'll use your feedback to make it better!");
        }
    }

    public void OnYes()
    {
        // Interaction is turned off first so a second tap cannot grant the reward again while the
        // coroutine runs.
        CanvasGroup.interactable = false;
        
        var resource = GameConfigHandler.Instance.GlobalConfig.RewardForRating;
        // The reward is credited to the profile here, before either coroutine starts; the
        // coroutines only show it.
        App.Instance.Profile.ApplyResource(resource.type, resource.amount, true, false, true);
        App.Instance.Profile.MarkDirty(false, false);
        
        if (IsGoodCandidateToRate)
        {
            StartCoroutine(RatingProcess(resource));
        }
        else
        {
            StartCoroutine(FeedbackProcess(resource));
        }
    }

    public void OnNo()
    {
        Close();
    }
    
    IEnumerator RatingProcess(Resource resource)
    {
        // Opens the configured rating address, then shows the reward through the profile before
        // closing.
        Application.OpenURL(GameConfigHandler.Instance.GlobalConfig.AndroidRatingURL);
        
        yield return App.Instance.Profile.ProcessReward(RewardEffects, 
            new RewardEffects.RewardEffectParameters(resource.type, resource.amount, 0, kRewardDelay));
        yield return new WaitForSeconds(kRewardDelay);
        Close();
    }

    IEnumerator FeedbackProcess(Resource resource)
    {
        // Opens the mail first; the reward effect and Close follow without waiting on the mail
        // client.
        GiveFeedback();
        yield return RewardEffects.AddResource(
            new RewardEffects.RewardEffectParameters(resource.type, resource.amount, 0, kRewardDelay));
        yield return new WaitForSeconds(kRewardDelay);
        Close();
    }
    
    public void GiveFeedback()
    {
        var profile = App.Instance.Profile;
        
        // The clide appears in both the subject and the footer. The body placeholders {0} to {5}
        // are filled in order with name, clide, device model, the version string, language and
        // league tier.
        SendMail(string.Format(Lang.Tran("feedback-report-subject", "Feedback Report: {0}"), profile.GetServerOrLocalClide()),
            string.Format(Lang.Tran("feedback-report-body", @"Hi! 

I have some feedback regarding Fastlane:

<enter feedback here>

Sincerely, 
{0}. 

Please do not write below this line 
________________________________________________________________________ 
Clide: {1}
Device: {2}
Version: {3}
Language: {4}
League: {5}
"), profile.Name, profile.GetServerOrLocalClide(), SystemInfo.deviceModel, 
                "1.19.0.3997", DeviceSettings.Language, profile.LeagueTier));
    }
    
    public static void SendMail(string subject, string body)
    {
        // Example: subject "A B" and body "Hi" give mailto:address?subject=A%20B&body=Hi.
        string mail = "mailto:"+To() + "?" + URLPart("subject=", subject) + URLPart("&body=", body);
        Debug.Log(mail);
        Application.OpenURL(mail);
    }

    static string To()
    {
        return GameConfigHandler.Instance.Data.SystemConfig.CCSEmailAddress;
    }


    static string URLPart(string prefix, string body)
    {
        // An empty value drops the whole part, prefix included.
        if (string.IsNullOrEmpty(body))
        {
            return string.Empty;
        }
        // EscapeURL writes spaces as +, and mailto URIs expect %20, so each + becomes %20. A
        // literal plus was already escaped as %2B, so it is untouched. Example: "Hi there" becomes
        // "Hi%20there".
        return prefix + WWW.EscapeURL(body).Replace("+", "%20");
    }
}
