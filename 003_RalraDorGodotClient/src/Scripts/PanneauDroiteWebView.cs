/*
 * Sends scene-tree and object-parameter updates to the page in a web view, one message per call.
 * Each message names a category and an action and carries its arguments as strings. The add,
 * remove and rename calls percent-encode every argument. The parameter update packs a string
 * dictionary into one JSON object first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.CommonLibrary;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;
using Newtonsoft.Json;

public partial class PanneauDroiteWebView : WebViewOverlayContainer
{

    public void SetArbreData(string serializedTree)
    {
        SendMessageToJSSide("arbre_scene", "set_arbre_scene", new List<string>()
        {
            serializedTree
        });
    }

    public void SelectionneRacine()
    {
        SendMessageToJSSide("arbre_scene", "selectionne_racine", new List<string>());
    }
    
    public void SetSelectedItem(string path)
    {
        SendMessageToJSSide("arbre_scene", "set_selection_par_chemin", new List<string>()
        {
            path
        });
    }

    /// <summary>
    /// Each argument is percent-encoded, so "a b/c" is sent as "a%20b%2Fc" and separators inside
    /// names are not confused with path parts.
    /// </summary>
    public void AjouteItem(string chemin, String id, string nom, string typeItem)
    {
        SendMessageToJSSide("arbre_scene", "ajoute_item", new List<string>()
        {
            Uri.EscapeDataString(chemin),
            Uri.EscapeDataString(id),
            Uri.EscapeDataString(nom),
            Uri.EscapeDataString(typeItem),
        });
        
    }

    public void SupprimeItem(string chemin)
    {
        SendMessageToJSSide("arbre_scene", "supprime_item", new List<string>()
        {
            Uri.EscapeDataString(chemin)
        });
    }

    /// <summary>
    /// The item at chemin gets a new id and display name, both percent-encoded like the path.
    /// </summary>
    public void RenommeItem(string chemin, string nouveau_id, string nouveau_nom)
    {
        SendMessageToJSSide("arbre_scene", "renomme_item", new List<string>()
        {
            Uri.EscapeDataString(chemin),
            Uri.EscapeDataString(nouveau_id),
            Uri.EscapeDataString(nouveau_nom),
        });
    }
    
    public void ResetFormParametresObjet()
    {
        SendMessageToJSSide("pont_objets", "reset_form_parameters", new List<string>());
    }
    
    /// <summary>
    /// Serializes the dictionary into a single JSON object string, e.g. {"taille": "2"} becomes
    /// {"taille":"2"}; an empty dictionary yields "{}".
    /// </summary>
    public void UpdateFormParametersObjet(Dictionary<string, string> parametersAsDict)
    {
        var serializedDict = "";
        
        using (var stringWriter = new StringWriter())
        {
            using (var jsonTextWriter = new JsonTextWriter(stringWriter))
            {
                jsonTextWriter.WriteStartObject();
                // Properties are written in the dictionary's enumeration order; keys are unique,
                // so the object has no duplicate names.
                foreach (var parameterPair in parametersAsDict)
                {
                    jsonTextWriter.WritePropertyName(parameterPair.Key);
                    jsonTextWriter.WriteValue(parameterPair.Value);
                }
                jsonTextWriter.WriteEndObject();
            }
            // The text is read only after the JSON writer is disposed and the object is complete.
            serializedDict = stringWriter.ToString();
        }
        
        SendMessageToJSSide("parametres_objet", "update_form_parameters", new List<string>()
        {
            serializedDict
        });
    }
}
