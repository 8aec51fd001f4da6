/*
 * Plays a looping login track whose volume fades toward Volume or zero each frame, following a
 * caller-supplied predicate. Criar builds the component and returns null when the clip is absent.
 * It adds an AudioListener only if the scene has none.
 */
using System;
using Quanera.Launcher.Nucleo;
using UnityEngine;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>Musique de l'ecran de connexion du launcher. Le volume monte/descend
    /// en fondu selon le predicat fourni, en temps non mis a l'echelle (unscaledTime).</summary>
    [DisallowMultipleComponent]
    public class MusicaLogin : MonoBehaviour
    {
        const float DuracaoFade = 1.5f;
        public const float Volume = 0.55f;

        AudioSource _fonte;
        Func<bool> _tocar;

        public static MusicaLogin Criar(GameObject hote, Func<bool> tocar)
        {
            var clip = RecursosLauncher.Carregar<AudioClip>("Audio/musica_login");
            if (clip == null) { Debug.LogWarning("[Launcher] musique de connexion absente"); return null; }
            if (FindAnyObjectByType<AudioListener>() == null) hote.AddComponent<AudioListener>();
            var me = hote.AddComponent<MusicaLogin>();
            me._tocar = tocar;
            me._fonte = hote.AddComponent<AudioSource>();
            me._fonte.clip = clip;
            me._fonte.loop = true;
            me._fonte.playOnAwake = false;
            me._fonte.spatialBlend = 0f;
            me._fonte.volume = 0f;
            return me;
        }

        void Update()
        {
            if (_fonte == null || _tocar == null) return;
            var on = _tocar();
            var cible = on ? Volume : 0f;
            // The step size makes a full fade from 0 to 0.55 take 1.5 seconds at any time scale;
            // at 60 fps the volume moves about 0.0061 per frame.
            _fonte.volume = Mathf.MoveTowards(_fonte.volume, cible, Volume * Time.unscaledDeltaTime / DuracaoFade);
            // UnPause keeps the position of a paused track, and pausing waits until the fade-out
            // has reached near silence.
            if (on && !_fonte.isPlaying) { if (_fonte.time > 0f) _fonte.UnPause(); else _fonte.Play(); }
            else if (!on && _fonte.isPlaying && _fonte.volume <= 0.001f) _fonte.Pause();
        }
    }
}
