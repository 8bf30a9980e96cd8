using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>
    /// Builds the HUD's objects as the boot scene's prefabs hold them: a view gets every serialized
    /// UI field (buttons with a label, texts, images, input fields with text and placeholder, child
    /// views and rows) as an object of its own under the view; arrays get ArrayLength entries, and
    /// arrange sets what the prefab holds otherwise before the view wakes.
    /// </summary>
    public static class HudViews
    {
        public const int ArrayLength = 6;

        public static T Build<T>(Transform parent, Action<T> arrange = null) where T : MonoBehaviour
        {
            GameObject root = Child(parent, typeof(T).Name);
            root.SetActive(false);
            T view = root.AddComponent<T>();
            Fill(view, root.transform);
            arrange?.Invoke(view);
            root.SetActive(true);
            return view;
        }

        /// <summary>
        /// Gives an array field count entries built as above, for a list the prefab holds at
        /// another length; call it from arrange.
        /// </summary>
        public static void FillArray(Component view, string fieldName, int count)
        {
            FieldInfo field = view.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Type element = field.FieldType.GetElementType();
            Array array = Array.CreateInstance(element, count);
            for (int i = 0; i < count; i++) array.SetValue(Make(element, view.transform, fieldName + i), i);
            field.SetValue(view, array);
        }

        /// <summary>
        /// Shortens an array field of components to its first count entries, for a list the
        /// prefab holds shorter, and removes the other entries' objects; call it from arrange.
        /// </summary>
        public static void Keep(Component view, string fieldName, int count)
        {
            FieldInfo field = view.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Array array = (Array)field.GetValue(view);
            Array kept = Array.CreateInstance(field.FieldType.GetElementType(), count);
            Array.Copy(array, kept, count);
            for (int i = count; i < array.Length; i++) UnityEngine.Object.DestroyImmediate(((Component)array.GetValue(i)).gameObject);
            field.SetValue(view, kept);
        }

        /// <summary>The object at a slash-separated path under root, made (as a UI object) where missing.</summary>
        public static Transform Path(Transform root, string path)
        {
            foreach (string name in path.Split('/'))
            {
                Transform child = root.Find(name);
                root = child != null ? child : Child(root, name).transform;
            }
            return root;
        }

        /// <summary>A component added to the object at path under root (made where missing).</summary>
        public static T Add<T>(Transform root, string path) where T : Component => Path(root, path).gameObject.AddComponent<T>();

        /// <summary>A button with an image and a "Label" text, at path under root.</summary>
        public static Button Button(Transform root, string path, string label = "")
        {
            GameObject go = Path(root, path).gameObject;
            go.AddComponent<Image>();
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            Child(go.transform, "Label").AddComponent<TextMeshProUGUI>().text = label;
            return button;
        }

        /// <summary>A blank placeholder sprite of that name, for art the prefab holds and the host does not.</summary>
        public static Sprite Blank(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>A text field with its "Text" and "Placeholder", at path under root.</summary>
        public static TMP_InputField Input(Transform root, string path)
        {
            Transform field = Path(root, path);
            field.gameObject.AddComponent<Image>();
            TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
            input.textComponent = Add<TextMeshProUGUI>(field, "Text");
            input.placeholder = Add<TextMeshProUGUI>(field, "Placeholder");
            return input;
        }

        static void Fill(object target, Transform parent)
        {
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if ((field.IsPublic || field.GetCustomAttribute<SerializeField>() != null) && field.GetValue(target) == null
                    && Make(field.FieldType, parent, field.Name) is object value)
                    field.SetValue(target, value);
            }
        }

        static bool Game(Type type) => type.Namespace != null && type.Namespace.StartsWith("SelroFen", StringComparison.Ordinal);

        static object Make(Type type, Transform parent, string name)
        {
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                if (Make(element, parent, name + 0) is not object first) return null;
                Array array = Array.CreateInstance(element, ArrayLength);
                array.SetValue(first, 0);
                for (int i = 1; i < ArrayLength; i++) array.SetValue(Make(element, parent, name + i), i);
                return array;
            }
            if (type == typeof(GameObject)) return Child(parent, name);
            if (type == typeof(Transform) || type == typeof(RectTransform)) return Child(parent, name).transform;
            if (type == typeof(TMP_Text)) type = typeof(TextMeshProUGUI);
            if (type == typeof(Graphic)) type = typeof(Image);
            if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && (!Game(type) || typeof(MonoBehaviour).IsAssignableFrom(type)))
            {
                GameObject go = Child(parent, name);
                if (typeof(Selectable).IsAssignableFrom(type)) go.AddComponent<Image>();
                Component component = go.AddComponent(type);
                if (component is Selectable selectable) selectable.targetGraphic = go.GetComponent<Image>();
                if (component is Button) Child(go.transform, "Label").AddComponent<TextMeshProUGUI>();
                if (component is TMP_InputField input)
                {
                    input.textComponent = Child(go.transform, "Text").AddComponent<TextMeshProUGUI>();
                    input.placeholder = Child(go.transform, "Placeholder").AddComponent<TextMeshProUGUI>();
                }
                if (component is ScrollRect scroll)
                {
                    scroll.viewport = (RectTransform)Child(go.transform, "Viewport").transform;
                    scroll.content = (RectTransform)Child(scroll.viewport, "Content").transform;
                }
                if (Game(type)) Fill(component, go.transform);
                return component;
            }
            if (type.IsClass && Game(type) && type.GetCustomAttribute<SerializableAttribute>() != null && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object row = Activator.CreateInstance(type);
                Fill(row, Child(parent, name).transform);
                return row;
            }
            return null;
        }

        static GameObject Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
    }
}
