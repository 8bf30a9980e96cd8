using UnityEngine; using UnityEngine.UI; using TMPro;
namespace SelroFen.UI { public sealed class FeralisConverterRow : MonoBehaviour { public Button button; public Image portrait; public TMP_Text title, subtitle; public GameObject selected; } }
