/*
 * Holds a model's reviewed image-input support and writes it into a configuration entry as an
 * input_modalities list.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using RenteVik.Next.Domain;
namespace RenteVik.Configurator;

/// <summary>Reviewed model input modalities compiled into the installer.</summary>
public sealed record ModelModalitySpec(string Id,bool? Images,string Source,string Note)
{
    public void Write(JsonObject entry)
    {
        // A null Images value leaves any existing input_modalities untouched.
        if(Images is {} images)entry["input_modalities"]=images
            ?new JsonArray("text","image")
            :new JsonArray("text");
    }
}
