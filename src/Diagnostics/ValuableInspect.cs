/*
 * Logs a diagnostic dump of a valuable's renderers, for both its Resources template and a spawned
 * clone. Run waits 3 s, then collects each renderer's mesh stats, materials and shader property
 * values into one string and logs it once. Path shortens each renderer's transform path to its
 * last three names.
 */
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BuckshotRoulette.Diagnostics;

// Осмотр ценности: выводит в лог рендереры и материалы шаблона и созданного клона.
internal static class ValuableInspect
{
    /// <summary>
    /// Must be started as a coroutine. The template path is relative to Resources.
    /// </summary>
    public static IEnumerator Run(GameObject spawned, string vanillaTemplatePath)
    {
        yield return new WaitForSeconds(3f);

        var sb = new StringBuilder("\n===== BuckshotRoulette: осмотр ценности =====\n");

        var template = Resources.Load<GameObject>(vanillaTemplatePath);
        if (template != null)
        {
            sb.AppendLine($"-- ШАБЛОН {template.name}");
            foreach (var r in template.GetComponentsInChildren<Renderer>(true))
                Describe(r, sb);
        }

        // A Unity object destroyed during the wait compares equal to null, so a destroyed clone
        // falls through to the else branch.
        if (spawned != null)
        {
            sb.AppendLine($"-- КЛОН {spawned.name} activeInHierarchy={spawned.activeInHierarchy} pos={spawned.transform.position} scale={spawned.transform.lossyScale}");
            foreach (var r in spawned.GetComponentsInChildren<Renderer>(true))
                Describe(r, sb);
        }
        else
            sb.AppendLine("-- КЛОН уничтожен или не создан");

        Plugin.Log.LogInfo(sb.ToString());
    }

    private static void Describe(Renderer r, StringBuilder sb)
    {
        var filter = r.GetComponent<MeshFilter>();
        var mesh = filter != null ? filter.sharedMesh : null;
        // The triangles array holds three indices per triangle, so its length divided by 3 gives
        // the triangle count.
        sb.AppendLine($"  [{r.GetType().Name}] {Path(r.transform)} enabled={r.enabled} visible={r.isVisible} layer={LayerMask.LayerToName(r.gameObject.layer)} " +
                      $"shadows={r.shadowCastingMode} boundsSize={r.bounds.size} " +
                      "mesh=" + (mesh == null ? "null" : $"{mesh.name} v={mesh.vertexCount} tris={mesh.triangles.Length / 3} uv={mesh.uv.Length > 0} col={mesh.colors.Length > 0} readable={mesh.isReadable}"));

        foreach (var m in r.sharedMaterials)
        {
            // Empty material slots are logged instead of being skipped silently.
            if (m == null) { sb.AppendLine("    материал: null"); continue; }

            var sh = m.shader;
            sb.AppendLine($"    материал '{m.name}' shader='{sh.name}' queue={m.renderQueue} keywords=[{string.Join(",", m.shaderKeywords)}]");
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                var p = sh.GetPropertyName(i);
                // Vector and Int properties match no case here, so they produce no line.
                switch (sh.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        sb.AppendLine($"      {p} (color) = {m.GetColor(p)}");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        sb.AppendLine($"      {p} (float) = {m.GetFloat(p)}");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        var t = m.GetTexture(p);
                        sb.AppendLine($"      {p} (tex) = " + (t == null ? "null" : t.name + " " + t.width + "x" + t.height));
                        break;
                }
            }
        }
    }

    private static string Path(Transform t)
    {
        var parts = new System.Collections.Generic.List<string>();
        while (t != null) { parts.Add(t.name); t = t.parent; }
        parts.Reverse();
        // A path such as A/B/C/D/E becomes C/D/E. Paths with three names or fewer are kept whole,
        // because Max clamps the skip count to 0.
        return string.Join("/", parts.Skip(Mathf.Max(0, parts.Count - 3)));
    }
}
