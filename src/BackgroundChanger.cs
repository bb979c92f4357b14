/*
 * Loads the sprite named background from any Resources folder at start and assigns it to
 * backgroundImage, logging an error and leaving the image unchanged when none is found.
 */
using UnityEngine;
using UnityEngine.UI;

public class BackgroundChanger : MonoBehaviour
{
    public Image backgroundImage;

    void Start()
    {
        ChangeBackground();
    }

    public void ChangeBackground()
    {
        Sprite newBackground = Resources.Load<Sprite>("background"); // ✅ โหลดจาก Resources
        if (newBackground != null)
        {
            backgroundImage.sprite = newBackground;
            Debug.Log("✅ Background image changed successfully!");
        }
        else
        {
            Debug.LogError("❌ Failed to load background.jpg! Ensure it's in Assets/Resources.");
        }
    }
}
