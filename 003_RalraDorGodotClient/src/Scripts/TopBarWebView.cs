using System.Collections.Generic;
using System.Net.Http.Json;
using Godot;
using Newtonsoft.Json;

public partial class TopBarWebView : WebViewOverlayContainer
{
	/// <summary>
	/// Hands the id and file content to the inherited script-side messenger; nothing is returned
	/// here.
	/// </summary>
	public void SaveCyrilorXMLFile(int id, string fileContent)
	{
		// The id goes first as its decimal string, then the unchanged file content.
		SendMessageToJSSide("pont_objets", "sauve_fichier", new List<string>() { id.ToString(), fileContent });
	}
}
