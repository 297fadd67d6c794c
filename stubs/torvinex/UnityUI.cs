// Stand-in for the maker's UI library (com.torvinex.unityui) and utilities (com.torvinex.utils):
// pooling and symbol markers, buttons the host clicks, animation sequences, component helpers.
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace com.torvinex.unityui
{
    public interface IPoolableGameObject
    {
        PooledGameObject PooledObject { get; }

        GameObject gameObject { get; }

        void OnPoolAwake();

        void OnPoolSleep();
    }

    public interface UISymbolic
    {
    }

    public interface UISymbolLiveUpdatable
    {
        void OnSymbolUpdated();
    }

    public class UISymbolField : Attribute
    {
    }

    public class SymbolVariable : Attribute
    {
    }

    public class PooledGameObject : MonoBehaviour
    {
    }

    public class ButtonSymbol : MonoBehaviour
    {
        public Text Label;
        public UnityEvent OnClicked = new UnityEvent();
        private Action onClick;

        public void SetOnClick(Action action)
        {
            onClick = action;
        }

        /// <summary>
        /// The player's tap, fired by the host. A group that is not interactable swallows it.
        /// </summary>
        public void Click()
        {
            if (this && gameObject.activeInHierarchy && GetComponentInParent<CanvasGroup>()?.interactable != false)
            {
                OnClicked.Invoke();
                onClick?.Invoke();
            }
        }
    }

    public class UIAnimSequence : MonoBehaviour
    {
        [SerializeField]
        private float duration = 0.3f;

        public Sequence Sequence { get; private set; }

        public void OnTriggerSequence()
        {
            Sequence = DOTween.Sequence().AppendInterval(duration);
        }

        public bool IsPlaying() => Sequence != null && Sequence.IsPlaying();
    }

    public static class MonoBehaviourExtensions
    {
        public static Coroutine StartProfiledCoroutine(this MonoBehaviour behaviour, string name, IEnumerator routine) =>
            behaviour.StartCoroutine(routine);
    }
}

namespace com.torvinex.utils
{
    public static class GameObjectExtensions
    {
        public static T AddMissingComponent<T>(this GameObject go) where T : Component =>
            go.GetComponent<T>() ?? go.AddComponent<T>();

        public static void SetActiveIfExists(this Component component, bool active)
        {
            if (component)
            {
                component.gameObject.SetActive(active);
            }
        }
    }
}
