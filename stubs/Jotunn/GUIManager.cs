// Stand-in for the modding library's GUI manager: the game's two fonts and a plain UI text object builder.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        private Font _averiaSerif;
        private Font _averiaSerifBold;

        /// <summary>
        /// Both fonts are fresh, empty Font objects that only carry the game fonts' names, unlike
        /// the library, which hands back the fonts the game itself has loaded.
        /// </summary>
        public Font AveriaSerif => _averiaSerif ?? (_averiaSerif = new Font { name = "AveriaSerifLibre-Regular" });
        public Font AveriaSerifBold => _averiaSerifBold ?? (_averiaSerifBold = new Font { name = "AveriaSerifLibre-Bold" });

        /// A "Text" object under parent, placed by its anchors and position, sized width × height.
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text");
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);

            var label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;

            if (outline)
            {
                go.AddComponent<Outline>().effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                go.AddComponent<ContentSizeFitter>();
            }
            return go;
        }
    }
}
