// Stand-in for S1API, the modding library that puts mod apps on the game's phone, which no
// registry serves: the phone app base class, with the calls the host makes to give an app its
// screen, open it and put the phone away; a text factory; and listener helpers.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        private bool open;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite? IconSprite => null;

        protected abstract void OnCreatedUI(GameObject container);
        protected virtual void OnPhoneClosed() { }
        protected virtual void OnDestroyed() => open = false;
        protected void CloseApp() => open = false;
        protected bool IsOpen() => open;

        /// <summary>
        /// Host side: gives the app its screen on the phone.
        /// </summary>
        public void CreateUI(GameObject container) => OnCreatedUI(container);

        /// <summary>
        /// Host side: the player opens the app.
        /// </summary>
        public void Open() => open = true;

        /// <summary>
        /// Host side: the player puts the phone away, which closes the app.
        /// </summary>
        public void PutAway()
        {
            OnPhoneClosed();
            open = false;
        }
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        /// <summary>
        /// A child object with a RectTransform and a Text.
        /// </summary>
        public static Text Text(string name, string text, Transform parent, int fontSize, TextAnchor anchor)
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<RectTransform>().SetParent(parent, false);
            Text component = gameObject.AddComponent<Text>();
            component.text = text;
            component.fontSize = fontSize;
            component.alignment = anchor;
            return component;
        }
    }
}

namespace S1API.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action listener, UnityEvent unityEvent) => unityEvent.AddListener(listener);
        public static void AddListener<T>(Action<T> listener, UnityEvent<T> unityEvent) => unityEvent.AddListener(listener);
    }
}
