/*
 * Shows the portrait sprite of one Feralis definition on the sibling Image. The sprite is looked
 * up by id in the default catalog whenever the component wakes, is enabled or gets a new id.
 */
using UnityEngine;
using UnityEngine.UI;
using SelroFen.Gameplay;
using UnityEngine.Scripting.APIUpdating;

namespace SelroFen.UI
{
    /// <summary>
    /// Muestra el icono real del Feralis registrado sin asumir un tamano fijo.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    [MovedFrom(true, "SelroFen.UI", "Assembly-CSharp", "AnimatedMonsterImage")]
    public sealed class AnimatedFeralisImage : MonoBehaviour
    {
        private Image _image;
        /// <summary>
        /// An id of zero or below means no Feralis and hides the image.
        /// </summary>
        private int _definitionId;

        private void Awake()
        {
            RefreshImage();
        }

        private void OnEnable()
        {
            RefreshImage();
        }

        /// <summary>Muestra el icono de un Feralis por su <c>FeralisDefinition.id</c>.</summary>
        public void SetDefinition(int monsterDefinitionId)
        {
            _definitionId = monsterDefinitionId;
            RefreshImage();
        }

        private void RefreshImage()
        {
            _image ??= GetComponent<Image>();

            FeralisDefinition definition = Application.isBatchMode || _definitionId <= 0
                ? null
                : FeralisCatalog.LoadDefault()?.LoadById(_definitionId);

            _image.sprite = definition != null ? definition.portraitSprite : null;
            _image.color = Color.white;
            _image.preserveAspect = true;
            // The Image is drawn only when a portrait was found, so batch mode, a missing
            // definition or a missing sprite leave it hidden; preserveAspect keeps any sprite size
            // undistorted.
            _image.enabled = _image.sprite != null;
        }
    }
}
