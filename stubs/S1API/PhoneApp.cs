// Stands in for S1API's phone app base (S1API.PhoneApp.PhoneApp): a mod's app on the in-game phone.
using UnityEngine;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        /// <summary>Wins over IconFileName when not null.</summary>
        protected virtual Sprite? IconSprite => null;

        protected virtual void OnCreated() { }
        protected abstract void OnCreatedUI(GameObject container);
        protected virtual void OnDestroyed() { }

        internal GameObject? Container { get; private set; }
        internal string Title => AppTitle;
        internal string Label => IconLabel;
        /// <summary>What the home-screen icon shows: the sprite's size, else the icon file name.</summary>
        internal string Icon { get; private set; } = "";

        /// <summary>Creates the app: OnCreated, its UI container under appsRoot (hidden) with OnCreatedUI, then its icon.</summary>
        internal void Create(Transform appsRoot)
        {
            OnCreated();
            var container = new GameObject(AppName);
            container.transform.SetParent(appsRoot, false);
            var rect = container.GetComponent<RectTransform>()!;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            container.SetActive(false);
            Container = container;
            OnCreatedUI(container);
            var sprite = IconSprite;
            Icon = sprite != null ? $"sprite {sprite.texture.width}x{sprite.texture.height}" : "file " + IconFileName;
        }

        internal void Destroy()
        {
            OnDestroyed();
            if (Container != null) UnityEngine.Object.Destroy(Container);
            Container = null;
        }
    }
}
