/*
 * Base URLs that the loaders append file names such as info.txt to.
 */
using UnityEngine;

public class Setting
{
     public static string ServerURL = "https://game-menu.example/";
     public static string FilesURL = "https://game-menu-files.example/";
}
