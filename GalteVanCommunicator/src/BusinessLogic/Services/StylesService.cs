/*
 * Copies named values from a MAUI ResourceDictionary into typed properties so other code can read
 * fonts, sizes, colors, margins and styles without key lookups or casts. Initialize must be called
 * with the resources before the properties hold anything other than defaults. Every lookup goes
 * through GetValue, which resolves OnPlatform entries to the running platform's value, accepts
 * values already of the requested type and yields the type's default for a missing key or
 * mismatched type. Exceptions raised during a lookup are rethrown as ApplicationException naming
 * the key.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;

namespace GalteVan.Communicator.BusinessLogic.Services
{
    public class StylesService
    {

        /// <summary>
        /// All setters are private, so these values change only through Initialize.
        /// </summary>
        public string TextNormalFontFamily { get; private set; }

        public string TextMediumFontFamily { get; private set; }

        public double TextSmallSize { get; private set; }

        public double TextNormalSize { get; private set; }

        public double TextSubtitleSize { get; private set; }

        public double IconSize { get; private set; }

        public double MobileChatMenuParticipantHeight { get; private set; }

        public double MobileChatMenuParticipantPreviewHeight { get; private set; }


        public Color MainBlack { get; private set; }

        public Color MainBlue { get; private set; }

        public Color MainGray { get; private set; }

        public Color FieldsStroke { get; private set; }

        public Color TablesSeparator { get; private set; }

        public Color MainSelectedArea { get; private set; }

        public Thickness ChatAvatarMargin { get; private set; }

        public double ChatAvatarSize { get; private set; }

        public double ChatDownloadIconSize { get; private set; }

        public double ChatLineHeight { get; private set; }
        public double ChatGroupWithoutTitleLineHeight { get; private set; }

        public double ChatTitleTextSize { get; private set; }

        public double ChatTimeTextSize { get; private set; }

        public Thickness ChatInlineIconMargin { get; private set; }

        public Thickness ChatGroupMargin { get; private set; }

        public Thickness ChatGroupWithoutTitleMargin { get; private set; }

        public Thickness ChatAttachmentPreviewMargin { get; private set; }

        public Thickness ChatMessageMargin { get; private set; }

        public double ChatTextSize { get; private set; }

        public Style ImageButtonBase { get; private set; }

        public Style IconBase { get; private set; }

        /// <summary>
        /// Each call reassigns every property it sets, so calling it again with another dictionary
        /// replaces the earlier values; a missing key leaves null for strings, colors and styles, 0
        /// for sizes and a zero Thickness.
        /// </summary>
        public void Initialize(ResourceDictionary resources)
        {
            TextNormalFontFamily=GetValue<string>("TextNormalFontfamily", resources);
            TextMediumFontFamily=GetValue<string>("TextMediumFontFamily", resources);
            TextSmallSize=GetValue<double>("TextSmallSize", resources);
            ChatTitleTextSize=GetValue<double>("ChatTitleTextSize", resources);
            ChatTimeTextSize=GetValue<double>("ChatTimeTextSize", resources);
            TextNormalSize=GetValue<double>("TextNormalSize", resources);
            TextSubtitleSize=GetValue<double>("TextSubtitleSize", resources);
            IconSize=GetValue<double>("IconSize", resources);
            MainBlack=GetValue<Color>("MainBlack", resources);
            MainBlue=GetValue<Color>("MainBlue", resources);
            MainGray=GetValue<Color>("MainGray", resources);
            FieldsStroke=GetValue<Color>("FieldsStroke", resources);
            TablesSeparator=GetValue<Color>("TablesSeparator", resources);
            MainSelectedArea=GetValue<Color>("MainSelectedArea", resources);
            ChatAvatarMargin=GetValue<Thickness>("ChatAvatarMargin", resources);
            ChatAvatarSize=GetValue<double>("ChatAvatarSize", resources);
            ChatDownloadIconSize=GetValue<double>("ChatDownloadIconSize", resources);
            ChatLineHeight=GetValue<double>("ChatLineHeight", resources);
            ChatGroupWithoutTitleLineHeight=GetValue<double>("ChatGroupWithoutTitleLineHeight", resources);
            ChatInlineIconMargin=GetValue<Thickness>("ChatInlineIconMargin", resources);
            ChatGroupMargin=GetValue<Thickness>("ChatGroupMargin", resources);
            ChatGroupWithoutTitleMargin=GetValue<Thickness>("ChatGroupWithoutTitleMargin", resources);
            ChatAttachmentPreviewMargin=GetValue<Thickness>("ChatAttachmentPreviewMargin", resources);
            ChatMessageMargin=GetValue<Thickness>("ChatMessageMargin", resources);
            ChatTextSize=GetValue<double>("ChatTextSize", resources);
            IconBase=GetValue<Style>("Icon_Base", resources);
            ImageButtonBase=GetValue<Style>("ImageButton_Base", resources);
        }

        private T GetValue<T>(string key, ResourceDictionary resources)
        {
            try
            {
                // A key that is absent skips both checks and falls through to the default return.
                if(resources.TryGetValue(key, out var value))
                {
                    // Checked first because an OnPlatform wrapper is not itself a T; the explicit
                    // cast uses OnPlatform's conversion, which picks the value for the current
                    // platform.
                    if(value is OnPlatform<T> platformResult)
                        return (T)platformResult;

                    // A value stored directly as T is returned as is; an OnPlatform built for
                    // another type argument matches neither check and falls through to default.
                    if(value is T result)
                        return result;
                }
            }
            catch (Exception ex)
            {
                // Any failure, for example a platform conversion that throws, surfaces as
                // ApplicationException whose message carries the key, the original exception type
                // and its message.
                throw new ApplicationException($"Failed to parse '{key}' from resources. [{ex.GetType().Name}] {ex.Message}");
            }

            // Missing keys and type mismatches return default silently rather than throwing,
            // unlike exceptions raised during the lookup.
            return default;
        }
    }
}
