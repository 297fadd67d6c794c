/*
 * Asks the player whether they enjoy the game. Either answer closes this phase and opens a
 * RateGameDialog from its prefab: yes passes true for the rating path and no passes false for the
 * feedback path.
 */
using com.torvinex.pangolin.config;
using UnityEngine;
using UnityEngine.UI;

public class RateGameTutorialPhase : TutorialPhaseDialog
{
    public Text Bubble;
    
    public override void Init(OnboardingFlowTemplate flow, TutorialPhaseTemplate phase, bool save)
    {
        base.Init(flow, phase, save);

        // [PlayerName] in the text is replaced with the profile name.
        Bubble.text = Lang.Tran("rate-game-1",  "PlayerName", App.Instance.Profile.Name,
            "Hey [PlayerName], are you enjoying playing Fastlane?");
    }
    
    public void OnYes()
    {
        Close();
        var dialog = this.RootUI.AddDialogPrefab(Resources.Load<RateGameDialog>("UIPrefabs/RateGameDialog"));
        dialog.Activate(true);
    }

    public void OnNo()
    {
        Close();
        var dialog = RootUI.AddDialogPrefab(Resources.Load<RateGameDialog>("UIPrefabs/RateGameDialog"));
        dialog.Activate(false);
    }
}
