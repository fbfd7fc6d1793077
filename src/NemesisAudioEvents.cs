/*
 * Plays a footstep when an animation event calls OnFootstep: a random clip from stepClips through
 * sfxSource, with pitch varied between 0.92 and 1.08, at volume 0.95 when the event passes 1 and
 * 0.45 otherwise.
 */
using UnityEngine;

namespace NemesisMod
{
    #region Eventos de Áudio da Animação
    public class NemesisAudioEvents : MonoBehaviour
    {
        public AudioSource sfxSource;
        public AudioClip[] stepClips;

        public void OnFootstep(int isRunning)
        {
            if (sfxSource == null || stepClips == null || stepClips.Length == 0) return;

            AudioClip stepClip = stepClips[UnityEngine.Random.Range(0, stepClips.Length)];
            if (stepClip == null) return;

            sfxSource.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            float volume = isRunning == 1 ? 0.95f : 0.45f;
            sfxSource.PlayOneShot(stepClip, volume);
        }
    }
    #endregion
}
