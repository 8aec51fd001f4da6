/*
 * An invisible click target that reports hover to an optional AoSobrevoar callback and left clicks
 * to AoClicar. Ativo is a public field that gates pointer entry and clicks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>Zone cliquable ; le survol est signalé à part du clic.</summary>
    public class Clicavel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public readonly UnityEvent AoClicar = new UnityEvent();
        public bool Ativo = true;
        public Action<bool> AoSobrevoar;

        public void OnPointerEnter(PointerEventData e) { if (Ativo) AoSobrevoar?.Invoke(true); }
        /// <summary>
        /// Exit reports false even when inactive, so listeners can clear a hover they showed before
        /// deactivation.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { AoSobrevoar?.Invoke(false); }
        public void OnPointerClick(PointerEventData e)
        {
            if (Ativo && e.button == PointerEventData.InputButton.Left) AoClicar.Invoke();
        }
    }
}
