using Quanera.UI.Forum;
using TMPro;
using UnityEngine;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>Style du rendu des messages du forum dans le launcher : texte TMP
    /// avec la police du launcher.</summary>
    public static class LauncherForumStyle
    {
        static ForumBodyStyle _body;

        /// <summary>
        /// Built lazily once and then shared by every caller.
        /// </summary>
        public static ForumBodyStyle Body => _body ??= new ForumBodyStyle
        {
            CreateText = (parent, size, color) => K.Literal(K.Texto(parent, "", size, color,
                Peso.Regular, TextAlignmentOptions.TopLeft, true)),
            FlatSprite = Sprites.Blanc,
            RuleColor = Paleta.ComAlfa(Paleta.OuroSombra, 0.55f),
            PendingColor = Paleta.ComAlfa(Paleta.FundoChip, 0.9f),
        };
    }
}
