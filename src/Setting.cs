using UnityEngine;

public class Setting
{
     public static string ServerURL = "https://game-menu.example/";
}
