/*
 * Dialog layer. RootUI instantiates dialog prefabs under itself and keeps a queue of dialog
 * factories, calling the next one only when the dialog it last showed is gone. BaseDialog supplies
 * Close and optional Esc closing. TutorialPhaseDialog records its phase in the profile. The static
 * AppendSequence methods of BasicDialog and ConfirmDialog wrap their parameters in closures queued
 * on App.Instance.RootUI, so each prefab is loaded and filled only when its turn comes.
 */
using System;
using System.Collections.Generic;
using com.torvinex.pangolin.config;
using com.torvinex.unityui;
using com.torvinex.utils;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The root of the dialogs: adds dialog prefabs under it, and shows queued dialogs one at a time.
/// </summary>
public class RootUI : MonoBehaviour
{
    private readonly Queue<Func<BaseDialog>> sequence = new Queue<Func<BaseDialog>>();
    /// <summary>
    /// Unity's null test makes a destroyed dialog read as false, and that is what lets the next
    /// queued one show.
    /// </summary>
    private BaseDialog shownFromSequence;

    public T AddDialogPrefab<T>(T prefab) where T : Component
    {
        return Instantiate(prefab, this.transform);
    }

    public void AppendSequence(Func<BaseDialog> show)
    {
        // Calling Update directly shows the dialog in this same call when nothing from the queue
        // is on screen.
        this.sequence.Enqueue(show);
        this.Update();
    }

    private void Update()
    {
        if (!this.shownFromSequence && this.sequence.Count > 0)
        {
            // The factory's result is tracked. If a factory returns null, the next factory runs on
            // the following Update.
            this.shownFromSequence = this.sequence.Dequeue()();
        }
    }
}

public class BaseDialog : MonoBehaviour
{
    public CanvasGroup CanvasGroup;

    protected virtual bool CanCloseFromEscKey { get { return false; } }

    /// <summary>
    /// This is always the App's RootUI, whatever object the dialog was instantiated under.
    /// </summary>
    public RootUI RootUI
    {
        get { return App.Instance.RootUI; }
    }

    public virtual void Close()
    {
        Destroy(this.gameObject);
    }

    private void Update()
    {
        if (this.CanCloseFromEscKey && Input.GetKeyDown(KeyCode.Escape))
        {
            this.Close();
        }
    }
}

/// <summary>
/// One phase of an onboarding flow. Init with save records the phase as seen in the profile.
/// </summary>
public class TutorialPhaseDialog : BaseDialog
{
    public virtual void Init(OnboardingFlowTemplate flow, TutorialPhaseTemplate phase, bool save)
    {
        if (save)
        {
            App.Instance.Profile.SeenTutorialPhases.Add(phase.id);
            // Writes the profile to disk now, so the phase counts as seen after a restart and
            // StartOnboarding moves past it.
            App.Instance.Profile.MarkDirty();
        }
    }
}

public class BasicDialog : BaseDialog
{
    public class Button
    {
        public string Text;
        public bool IsClose;
        public Action Action;
    }

    public class Parameters
    {
        public readonly string Body;
        public readonly bool CanClose;
        public readonly Button[] Buttons;

        /// <param name="canClose">Esc closes the dialog.</param>
        /// <param name="buttons">Null gives one OK button that closes it.</param>
        public Parameters(string body, bool canClose, Button[] buttons)
        {
            this.Body = body;
            this.CanClose = canClose;
            this.Buttons = buttons;
        }
    }

    public Text Body;
    public ButtonSymbol ButtonTemplate;

    private bool canClose;

    protected override bool CanCloseFromEscKey { get { return this.canClose; } }

    public static void AppendSequence(string body, bool canClose)
    {
        AppendSequence(new Parameters(body, canClose, null));
    }

    public static void AppendSequence(Parameters parameters)
    {
        App.Instance.RootUI.AppendSequence(() => Show(parameters));
    }

    private static BaseDialog Show(Parameters parameters)
    {
        var dialog = App.Instance.RootUI.AddDialogPrefab(Resources.Load<BasicDialog>("UIPrefabs/BasicDialog"));
        dialog.Body.text = parameters.Body;
        dialog.canClose = parameters.CanClose;
        // When no buttons are given, a single OK button closes the dialog, with its text from Lang
        // and "OK" as the fallback.
        var buttons = parameters.Buttons ?? new[] { new Button { Text = Lang.Tran("button-ok", "OK"), IsClose = true } };
        foreach (var button in buttons)
        {
            // Each button is a copy of the template, which the prefab keeps inactive, so the copy
            // must be enabled.
            var symbol = Instantiate(dialog.ButtonTemplate, dialog.transform);
            symbol.Label.text = button.Text;
            symbol.gameObject.SetActive(true);
            // The button's action runs before the dialog closes.
            symbol.SetOnClick(() =>
            {
                button.Action?.Invoke();
                if (button.IsClose)
                {
                    dialog.Close();
                }
            });
        }
        return dialog;
    }
}

public class ConfirmDialog : BaseDialog
{
    public class Parameters
    {
        public readonly string Body;
        public readonly string ConfirmText;
        public readonly Action OnConfirm;
        public readonly Action OnCancel;
        public readonly string PrefabPath;
        public readonly string CancelText;

        /// <param name="cancelText">Empty shows no cancel button.</param>
        public Parameters(string body, string confirmText, Action onConfirm, Action onCancel, string prefabPath, string cancelText)
        {
            this.Body = body;
            this.ConfirmText = confirmText;
            this.OnConfirm = onConfirm;
            this.OnCancel = onCancel;
            this.PrefabPath = prefabPath;
            this.CancelText = cancelText;
        }
    }

    public Text Body;
    public ButtonSymbol Confirm;
    public ButtonSymbol Cancel;

    public static void AppendSequence(Parameters parameters)
    {
        App.Instance.RootUI.AppendSequence(() =>
        {
            var dialog = App.Instance.RootUI.AddDialogPrefab(Resources.Load<ConfirmDialog>(parameters.PrefabPath));
            dialog.Body.text = parameters.Body;
            dialog.Confirm.Label.text = parameters.ConfirmText;
            dialog.Confirm.SetOnClick(() => dialog.Answer(parameters.OnConfirm));
            dialog.Cancel.Label.text = parameters.CancelText;
            dialog.Cancel.SetOnClick(() => dialog.Answer(parameters.OnCancel));
            // The cancel button is hidden when CancelText is null or empty, though its label and
            // click handler are still set.
            dialog.Cancel.SetActiveIfExists(!string.IsNullOrEmpty(parameters.CancelText));
            return dialog;
        });
    }

    private void Answer(Action action)
    {
        // Close comes first, but Unity destroys the object only at the end of the frame. A dialog
        // appended from the action therefore stays queued until a later RootUI Update sees this
        // one gone.
        this.Close();
        action?.Invoke();
    }
}
