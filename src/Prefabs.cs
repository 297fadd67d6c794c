/*
 * Builds dialog prefabs in code. Each builder is tagged with the resource path that Resources.Load
 * uses elsewhere. Each one makes a root with its dialog component and a CanvasGroup, adds named
 * children through Node, Child and Button, and fills the dialog's fields with them. Each RateGame
 * builder gives its Yes and No buttons click listeners on its own dialog.
 */
using com.torvinex.pangolin.config;
using com.torvinex.unityui;
using UnityEditor;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The prefabs that the code loads by path, each holding only the objects and fields its code uses.
/// </summary>
public static class Prefabs
{
    [ResourcePrefab("UIPrefabs/RateGameTutorialPhase")]
    private static GameObject RateGameTutorialPhase()
    {
        var root = new GameObject("RateGameTutorialPhase");
        var phase = root.AddComponent<RateGameTutorialPhase>();
        phase.CanvasGroup = root.AddComponent<CanvasGroup>();
        phase.Bubble = Child<Text>(root, "Bubble");
        Button(root, "Yes").OnClicked.AddPersistentListener(phase.OnYes);
        Button(root, "No").OnClicked.AddPersistentListener(phase.OnNo);
        return root;
    }

    [ResourcePrefab("UIPrefabs/RateGameDialog")]
    private static GameObject RateGameDialog()
    {
        var root = new GameObject("RateGameDialog");
        var dialog = root.AddComponent<RateGameDialog>();
        dialog.CanvasGroup = root.AddComponent<CanvasGroup>();
        dialog.BubbleText = Child<Text>(root, "Bubble");
        dialog.RewardEffects = Child<RewardEffects>(root, "RewardEffects");
        var origin = Node(root, "RewardOrigin").transform;
        var target = Node(root, "CounterTarget").transform;
        // Places the counter target 400 units up, away from RewardOrigin, which stays at the
        // root's position. The gem reward set below flies from the origin to this target.
        target.position = new Vector3(0, 400, 0);
        Inspector.Set(dialog.RewardEffects, "RewardSettings", new[]
        {
            new RewardEffects.RewardSetting
            {
                Type = ResourceType.PremiumCurrency,
                Origin = origin,
                Target = target,
                VFXTrailPrefab = new GameObject("GemTrail"),
                VFXExplodePrefab = new GameObject("GemBurst"),
                Sound = "gems-collect"
            }
        });
        Button(root, "Yes").OnClicked.AddPersistentListener(dialog.OnYes);
        Button(root, "No").OnClicked.AddPersistentListener(dialog.OnNo);
        return root;
    }

    [ResourcePrefab("UIPrefabs/BasicDialog")]
    private static GameObject BasicDialog()
    {
        var root = new GameObject("BasicDialog");
        var dialog = root.AddComponent<BasicDialog>();
        dialog.CanvasGroup = root.AddComponent<CanvasGroup>();
        dialog.Body = Child<Text>(root, "Body");
        dialog.ButtonTemplate = Button(root, "Button");
        // The template is hidden. BasicDialog.Show copies it for each button and activates the
        // copy.
        dialog.ButtonTemplate.gameObject.SetActive(false);
        return root;
    }

    [ResourcePrefab("UIPrefabs/RecoveryCodeMigrationConfirm")]
    private static GameObject RecoveryCodeMigrationConfirm()
    {
        var root = new GameObject("RecoveryCodeMigrationConfirm");
        var dialog = root.AddComponent<ConfirmDialog>();
        dialog.CanvasGroup = root.AddComponent<CanvasGroup>();
        dialog.Body = Child<Text>(root, "Body");
        dialog.Confirm = Button(root, "Confirm");
        // The prefab always has a Cancel button. ConfirmDialog hides it when the parameters give
        // no cancel text.
        dialog.Cancel = Button(root, "Cancel");
        return root;
    }

    private static GameObject Node(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        return Node(parent, name).AddComponent<T>();
    }

    private static ButtonSymbol Button(GameObject parent, string name)
    {
        var button = Child<ButtonSymbol>(parent, name);
        // The label sits on the button's own object and shows the button's name. Program's screen
        // printer skips it for that reason, and its Tap finds the button by that same name.
        button.Label = button.gameObject.AddComponent<Text>();
        button.Label.text = name;
        return button;
    }
}
