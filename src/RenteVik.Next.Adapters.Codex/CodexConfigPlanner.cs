/*
 * Edits TOML configuration text through Tomlyn's syntax tree, so untouched keys, comments and
 * layout survive, and reads values back through Toml.ToModel. Build rewrites root settings, the
 * chosen provider's table with its auth and capability tables, the desktop locale and a feature
 * flag, then pairs the text with a catalog. EnsureChineseLocale sets only the locale, and
 * AliasProviderRoutes copies one provider's routing fields onto other provider ids. Table, Set and
 * Remove match keys by Canonical form, so quoted and bare spellings agree.
 */
using System.Text.Json; using Tomlyn; using Tomlyn.Model; using Tomlyn.Syntax;
using RenteVik.Next.Domain;
namespace RenteVik.Next.Adapters.Codex;

public static class CodexConfigPlanner{
 /// <summary>
 /// SupportsExplicitCompaction on this value compares 0.158.0 with 0.166.0 and returns false.
 /// </summary>
 public const string ReviewedCore="0.158.0-alpha.2.1";
 public static string EnsureChineseLocale(string original){
  var parsed=Toml.Parse(original); if(parsed.HasErrors)throw new InvalidDataException("INVALID_EXISTING_TOML");
  // When localeOverride is already "zh-CN", the input text is returned exactly as given.
  if(Toml.ToModel(original).TryGetValue("desktop",out var desktop)&&desktop is TomlTable dt&&dt.TryGetValue("localeOverride",out var locale)&&locale as string=="zh-CN")return original;
  // Without a final newline, a key appended to a table that ends the file would join the last
  // line.
  if(original.Length>0&&!original.EndsWith('\n'))parsed=Toml.Parse(original+"\n");
  Set(Table(parsed,"desktop"),"localeOverride","zh-CN");
  var text=parsed.ToString();
  // The rendered text must parse and read back "zh-CN"; otherwise TOML_MERGE_CONFLICT is thrown.
  if(!Toml.Parse(text).HasErrors&&Toml.ToModel(text).TryGetValue("desktop",out var finalDesktop)&&finalDesktop is TomlTable f&&f.TryGetValue("localeOverride",out var final)&&final as string=="zh-CN")return text;
  throw new InvalidDataException("TOML_MERGE_CONFLICT");
 }
 public static string AliasProviderRoutes(string config,string current,IReadOnlyCollection<string> aliases){
  // Values come from the model of the input, while edits go to the separate tree doc.
  var providers=(TomlTable)Toml.ToModel(config)["model_providers"]; var source=(TomlTable)providers[current]; var doc=Toml.Parse(config);
  string[] fields={"name","base_url","wire_api","supports_websockets","requires_openai_auth","env_key","env_key_instructions","experimental_bearer_token","http_headers","env_http_headers","auth","capabilities"};
  foreach(var id in aliases.Distinct(StringComparer.Ordinal).Where(id=>id!=current)){
   // Each alias must already exist. Its id is JSON-quoted, so "a.b" becomes model_providers."a.b"
   // and stays one segment.
   if(!providers.ContainsKey(id))throw new InvalidDataException("PROVIDER_ALIAS_NOT_FOUND"); var target="model_providers."+JsonSerializer.Serialize(id); var targetTable=Table(doc,target); Remove(targetTable,fields);
   foreach(var field in fields){
    var key=Canonical(target+"."+field);
    // Headers for this field or its subtables are removed back to front, so re-adding the field
    // cannot define it twice.
    for(var i=doc.Tables.ChildrenCount-1;i>=0;--i){var existing=Key(doc.Tables.GetChild(i).Name);if(existing==key||existing.StartsWith(key+'\u001F',StringComparison.Ordinal))doc.Tables.RemoveChildAt(i);}
    // A table value becomes a [target.field] header with one key per entry, and arrays become
    // plain arrays for JSON. A field the source lacks stays removed from the alias.
    if(source.TryGetValue(field,out var value)){if(value is TomlTable nested){foreach(var inner in nested){var nestedTable=Table(doc,target+"."+field);var innerValue=inner.Value is TomlArray array?array.ToArray():inner.Value;Set(nestedTable,inner.Key,innerValue);}}else Set(targetTable,field,value);}
   }
  }
  var result=doc.ToString();if(Toml.Parse(result).HasErrors)throw new InvalidDataException("PROVIDER_ALIAS_MERGE_FAILED");return result;
 }
 /// <summary>
 /// Only the text before the first hyphen counts: "0.166.0-beta" gives true, and an unparseable
 /// head gives false.
 /// </summary>
 public static bool SupportsExplicitCompaction(string coreVersion){var head=coreVersion.Split('-')[0];return Version.TryParse(head,out var v)&&v>=new Version(0,166,0);}
 /// <summary>
 /// Remote compaction on a core below 0.166.0 is named "OpenAI"; every other case is named
 /// "RenteVik".
 /// </summary>
 public static string ProviderDisplayName(string coreVersion,CompactionPolicy policy)=>policy==CompactionPolicy.Remote&&!SupportsExplicitCompaction(coreVersion)?"OpenAI":"RenteVik";
 public static ConfigArtifacts Build(string original,DeploymentPlan plan,string bundledCatalog,CatalogPolicy policy,string catalogPath,string authCommand,string[] authArgs,Uri? adapterEndpoint=null){
  if(string.IsNullOrWhiteSpace(policy.Instructions))throw new InvalidDataException("INSTRUCTIONS_REQUIRED"); if(authArgs.Any(a=>a.StartsWith("sk-",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("SECRET_ARGUMENT_FORBIDDEN");
  if(original.Length>0&&!original.EndsWith('\n'))original+="\n";
  var doc=Toml.Parse(original); if(doc.HasErrors)throw new InvalidDataException("INVALID_EXISTING_TOML");
  // A non-empty top-level profile key stops the build instead of being overwritten.
  if(Toml.ToModel(original).TryGetValue("profile",out var profile)&&profile is string p&&p.Length>0)throw new InvalidDataException("ACTIVE_PROFILE_REQUIRES_EXPLICIT_MIGRATION");
  var route=plan.Profile.Endpoint;
  // The adapter URI must be plain loopback http, with no user info, query or fragment, and it
  // replaces the profile endpoint.
  if(plan.NeedsAdapterHost){if(adapterEndpoint is null||!adapterEndpoint.IsLoopback||adapterEndpoint.Scheme!="http"||adapterEndpoint.UserInfo.Length>0||adapterEndpoint.Query.Length>0||adapterEndpoint.Fragment.Length>0)throw new InvalidDataException("ADAPTER_ENDPOINT_REQUIRED");route=adapterEndpoint;}
  else if(adapterEndpoint is not null)throw new InvalidDataException("DIRECT_MUST_NOT_USE_HOST");
  // Root key-values sit before the first table header, so these keys stay top-level.
  Set(doc.KeyValues,"model_provider",plan.Profile.ProviderId); Set(doc.KeyValues,"model",plan.Profile.ModelId); Set(doc.KeyValues,"review_model",plan.Profile.ModelId);
  Set(doc.KeyValues,"model_reasoning_effort",plan.Effort);
  Set(doc.KeyValues,"plan_mode_reasoning_effort",plan.Effort);
  Set(doc.KeyValues,"model_catalog_json",catalogPath.Replace('\\','/')); Set(doc.KeyValues,"web_search","disabled");
  Remove(doc.KeyValues,"model_context_window","model_auto_compact_token_limit");
  // A found prompt requires ClientSummary compaction. Both prompt keys are cleared even when Read
  // returns null.
  if(plan.Profile.SummaryPrompt is {} preset){var prompt=SummaryPromptResources.Read(preset);if(prompt is not null&&plan.Profile.Compaction!=CompactionPolicy.ClientSummary)throw new InvalidDataException("SUMMARY_PROMPT_REQUIRES_CLIENT");Remove(doc.KeyValues,"compact_prompt","experimental_compact_prompt_file");if(prompt is not null)Set(doc.KeyValues,"compact_prompt",prompt);} var provider="model_providers."+JsonSerializer.Serialize(plan.Profile.ProviderId);
  var pt=Table(doc,provider); Remove(pt,"env_key","experimental_bearer_token","requires_openai_auth","auth");
  // Auth is dropped both as keys and as [provider.auth] headers, so the table created below is the
  // only one.
  var authTable=Canonical(provider+".auth");for(var i=doc.Tables.ChildrenCount-1;i>=0;--i){var key=Key(doc.Tables.GetChild(i).Name);if(key==authTable||key.StartsWith(authTable+'\u001F',StringComparison.Ordinal))doc.Tables.RemoveChildAt(i);}
  Set(pt,"name",ProviderDisplayName(plan.CoreVersion,plan.Profile.Compaction));
  // Cores from 0.166.0 get "v2" for Remote and "unsupported" otherwise. Older cores pass null,
  // which removes a stored remote_compaction.
  SetCompactionCapability(doc,provider,plan.Profile.ProviderId,SupportsExplicitCompaction(plan.CoreVersion)?(plan.Profile.Compaction==CompactionPolicy.Remote?"v2":"unsupported"):null);
  Set(pt,"base_url",route.AbsoluteUri.TrimEnd('/')); Set(pt,"wire_api","responses"); Set(pt,"supports_websockets",false);
  var auth=Table(doc,provider+".auth"); Set(auth,"command",authCommand.Replace('\\','/')); Set(auth,"args",authArgs); Set(auth,"timeout_ms",10000); Set(auth,"refresh_interval_ms",300000);
  Set(Table(doc,"desktop"),"localeOverride","zh-CN"); Set(Table(doc,"features"),"standalone_web_search",false);
  var text=doc.ToString(); if(Toml.Parse(text).HasErrors)throw new InvalidDataException("TOML_MERGE_CONFLICT");
  return new ConfigArtifacts(text,CatalogWriter.Build(plan,bundledCatalog,policy));
 }
 private static void SetCompactionCapability(DocumentSyntax document,string providerKey,string providerId,string? policy){
  // Capabilities are read from the rendered text, so inline and header forms both count. A missing
  // table starts empty.
  var root=(TomlTable)Toml.ToModel(document.ToString())["model_providers"];var provider=(TomlTable)root[providerId];var capabilities=provider.TryGetValue("capabilities",out var value)&&value is TomlTable table?table:new TomlTable();
  if(policy is null&&!capabilities.ContainsKey("remote_compaction"))return;if(policy is null)capabilities.Remove("remote_compaction");else capabilities["remote_compaction"]=policy;
  // Every existing capability definition under the provider is removed before the merged table is
  // written back.
  Remove(Table(document,providerKey),"capabilities");var prefix=Canonical(providerKey+".capabilities");for(var i=document.Tables.ChildrenCount-1;i>=0;--i){var key=Key(document.Tables.GetChild(i).Name);if(key==prefix||key.StartsWith(prefix+'\u001F',StringComparison.Ordinal))document.Tables.RemoveChildAt(i);}
  if(capabilities.Count==0)return;
  // Tomlyn serializes the merged table, and its capability headers are moved into the document.
  var replacement=new TomlTable{["model_providers"]=new TomlTable{[providerId]=new TomlTable{["capabilities"]=capabilities}}};var parsed=Toml.Parse(Toml.FromModel(replacement));
  foreach(var moved in parsed.Tables.OfType<TableSyntax>().Where(t=>Key(t.Name)==prefix||Key(t.Name).StartsWith(prefix+'\u001F',StringComparison.Ordinal)).ToArray()){parsed.Tables.RemoveChild(moved);document.Tables.Add(moved);}
 }
 internal static string Key(KeySyntax? key)=>key is null?"":Canonical(key.ToString()!.Trim());
 /// <summary>
 /// The key is parsed with "= 0" appended, and the single-entry tables are walked. So
 /// model_providers."a.b" yields "model_providers" and "a.b" joined by U+001F.
 /// </summary>
 internal static string Canonical(string text){var model=Toml.ToModel(text+" = 0\n");var segments=new List<string>();while(model.Count==1){var first=model.First();segments.Add(first.Key);if(first.Value is not TomlTable child)break;model=child;}return string.Join('\u001F',segments);}
 internal static SyntaxList<KeyValueSyntax> Table(DocumentSyntax document,string key){
  // SingleOrDefault throws if two headers share the canonical key.
  var existing=document.Tables.OfType<TableSyntax>().SingleOrDefault(t=>Key(t.Name)==Canonical(key));
  // A missing table is parsed alone, detached and appended at the end of the document.
  if(existing is not null)return existing.Items; var parsed=Toml.Parse("\n["+key+"]\n"); var table=(TableSyntax)parsed.Tables.First(); parsed.Tables.RemoveChild(table); document.Tables.Add(table); return table.Items;
 }
 private static void Remove(SyntaxList<KeyValueSyntax> values,params string[] keys){for(var i=values.ChildrenCount-1;i>=0;--i)if(keys.Any(key=>Key(values.GetChild(i).Key)==Canonical(key)))values.RemoveChildAt(i);} 
 /// <summary>
 /// The value is written as JSON and parsed as TOML, so 10000, false, strings and string arrays
 /// become TOML literals. An existing key keeps its node, and only its value is swapped. The old
 /// trailing trivia, such as an end-of-line comment, moves to the new value.
 /// </summary>
 internal static void Set(SyntaxList<KeyValueSyntax> values,string key,object value){var parsed=Toml.Parse(key+" = "+JsonSerializer.Serialize(value)+"\n");var created=parsed.KeyValues.First();var existing=values.FirstOrDefault(v=>Key(v.Key)==Canonical(key));if(existing is null){parsed.KeyValues.RemoveChild(created);values.Add(created);return;}var newValue=created.Value;var oldLast=existing.Value!.Tokens(true).OfType<SyntaxToken>().Last();newValue!.Tokens(true).OfType<SyntaxToken>().Last().TrailingTrivia=oldLast.TrailingTrivia;oldLast.TrailingTrivia=null;created.Value=null!;existing.Value=newValue;}
}
