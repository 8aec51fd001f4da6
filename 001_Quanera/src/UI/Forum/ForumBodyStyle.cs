using TMPro;
using UnityEngine;

namespace Quanera.UI.Forum
{
    /// <summary>
    /// Apparence du corps des messages du forum : fabrique de texte, sprite, couleurs et dimensions des blocs.
    /// </summary>
    public sealed class ForumBodyStyle
    {
        /// <summary>Fabrique d'un `TMP_Text` enfant du transform donné, avec taille et couleur.</summary>
        public System.Func<Transform, float, Color, TMP_Text> CreateText;

        public Sprite FlatSprite;

        /// <summary>
        /// Color of the rule line; the alpha of 0.55 leaves it partly transparent.
        /// </summary>
        public Color RuleColor = new Color(0.5f, 0.4f, 0.3f, 0.55f);

        /// <summary>Fond du placeholder d'image en chargement.</summary>
        public Color PendingColor = new Color(0.10f, 0.09f, 0.13f, 0.9f);

        /// <summary>Interligne.</summary>
        public float LineSpacing = 6f;

        /// <summary>
        /// Upper bound on a loaded image's height in the body.
        /// </summary>
        public float ImageMaxHeight = 420f;

        /// <summary>Hauteur du placeholder d'image.</summary>
        public float ImagePendingHeight = 120f;

        /// <summary>Largeur maximale du placeholder d'image.</summary>
        public float ImagePendingMaxWidth = 220f;

        /// <summary>Espace vertical autour des blocs.</summary>
        public float BlockGap = 8f;

        /// <summary>Hauteur de la règle.</summary>
        public float RuleHeight = 17f;

        /// <summary>Position et épaisseur du trait dans la règle.</summary>
        public float RuleLineY = 8f;

        public float RuleLineThickness = 1f;
    }
}
