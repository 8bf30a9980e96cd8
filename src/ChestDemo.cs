/*
 * Cycles the attached Animator through its open and close triggers, two seconds apart, starting as
 * soon as Awake runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ChestDemo : MonoBehaviour
{
    public Animator chestAnim;

    private void Awake()
    {
        chestAnim = GetComponent<Animator>();
        StartCoroutine(OpenCloseChest());
    }

    IEnumerator OpenCloseChest()
    {
        chestAnim.SetTrigger("open");
        yield return new WaitForSeconds(2f);
        chestAnim.SetTrigger("close");
        yield return new WaitForSeconds(2f);

        // Starts a fresh copy of this coroutine, so the cycle repeats for as long as the object
        // lives.
        StartCoroutine(OpenCloseChest());
    }
}
