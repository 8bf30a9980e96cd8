using UnityEngine;

public class MaterialMover : MonoBehaviour
{
    public float scrollSpeed = 0.5f;
    public Renderer rend;

    // Start is called before the first frame update
    void Start()
    {
        rend = GetComponent<Renderer>();
    }

    // Update is called once per frame
    void Update()
    {
        float offset = Time.time * scrollSpeed;
        // Reading material gives this renderer its own material instance. The offset grows with
        // total play time.
        rend.material.SetTextureOffset("_MainTex", new Vector2(0, offset));
    }
}
