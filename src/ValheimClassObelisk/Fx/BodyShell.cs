/*
 * Shows a frozen copy of one material over a carried body. For each creature renderer, it clones
 * the matching renderer on the carried body and gives the clone a private copy of the material.
 * The clones live under one holder parented to the carried body. Every half second they are
 * switched off while BodySpots.NearnessAt reports no nearness. Destroying the shell destroys the
 * clones and the material copy.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    internal sealed class BodyShell : MonoBehaviour
    {
        /// <summary>
        /// One copy of a look, shown over the carried body's meshes. It is hidden
        /// at the distance wounds are hidden at.
        /// </summary>
        public static BodyShell Add(BodyCarry carry, Material look, List<Renderer> creaturePieces,
            int sortingOrder)
        {
            if (carry == null || carry.Root == null || look == null || creaturePieces == null)
            {
                return null;
            }
            // A look whose _Coverage is under 0.02 makes no shell. Materials without that property
            // pass this check.
            if (look.HasProperty("_Coverage") && look.GetFloat("_Coverage") < Nothing) { return null; }

            GameObject holder = new GameObject(HolderName);
            holder.transform.SetParent(carry.Root, false);
            BodyShell shell = holder.AddComponent<BodyShell>();
            shell._material = new Material(look) { name = look.name + "_kept" };
            // Zeroes _Pulse and _Throb on the copy only, leaving the source material untouched.
            foreach (string prop in Moving)
            {
                if (shell._material.HasProperty(prop)) { shell._material.SetFloat(prop, 0f); }
            }
            foreach (Renderer part in creaturePieces)
            {
                Renderer mine = carry.Mesh(part);
                GameObject copy = mine != null
                    ? BodyWounds.Clone(holder.transform, mine, shell._material) : null;
                if (copy == null) { continue; }
                Renderer copyRenderer = copy.GetComponent<Renderer>();
                if (copyRenderer != null) { copyRenderer.sortingOrder = sortingOrder; }
                shell._pieces.Add(copy);
            }
            // Destroying the holder also runs OnDestroy, which destroys the unused material copy.
            if (shell._pieces.Count == 0) { Destroy(holder); return null; }
            return shell;
        }

        private void Update()
        {
            if (Time.time < _nextLook) { return; }
            _nextLook = Time.time + LookEvery;
            bool hide = BodySpots.NearnessAt(transform.position) <= 0f;
            // Pieces are toggled only when the hidden state changes. Because _hidden starts false,
            // nothing is toggled until the first hide.
            if (hide == _hidden) { return; }
            _hidden = hide;
            foreach (GameObject piece in _pieces)
            {
                if (piece != null) { piece.SetActive(!hide); }
            }
        }

        private void OnDestroy()
        {
            foreach (GameObject piece in _pieces)
            {
                if (piece != null) { Destroy(piece); }
            }
            _pieces.Clear();
            if (_material != null) { Destroy(_material); }
        }

        private readonly List<GameObject> _pieces = new List<GameObject>();
        private Material _material;
        private float _nextLook;
        private bool _hidden;

        private const float LookEvery = 0.5f;
        private const float Nothing = 0.02f;
        private const string HolderName = "ClassFx_shell_kept";
        private static readonly string[] Moving = { "_Pulse", "_Throb" };
    }
}
