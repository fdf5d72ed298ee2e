/*
 * Holds the settings for one labelled, clickable item with an optional icon: size, spacing,
 * border, text and icon fonts, brushes for the default, mouse-over, selected and disabled states,
 * a Prism dialog result and a click command. Each public property wraps a private field, and each
 * setter goes through BindableBase.SetProperty, which raises PropertyChanged only when the new
 * value differs from the stored one. No property reads another and no call order is required: a
 * consumer sets what it needs, and the rest keep the defaults below.
 */
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Colors = dalviNo.Common.Colors;

namespace dalviNo.Models.Controls;

public class LabelLabelItem : BindableBase
{
	/// <summary>
	/// 16 is half this default height. Where both are used on one border, a radius of half the
	/// height rounds its ends fully, so change the two together.
	/// </summary>
	private double m_height = 32;
	/// <summary>
	/// Thickness takes left, top, right and bottom in that order, so this gives 20 units on each
	/// side and none above or below.
	/// </summary>
	private Thickness m_padding = new Thickness(20, 0, 20, 0);
	private Thickness m_borderThickness = new Thickness(1);
	private Brush m_borderBrush = Colors.Gray_500;
	private CornerRadius m_cornerRadius = new CornerRadius(16);
	private bool m_isEnabled = true;
	private Thickness m_margin = new Thickness(0);
	private string m_text = string.Empty;
	private Thickness m_textMargin = new Thickness(0);
	private double m_fontSize = 14;
	/// <summary>
	/// The pack URI makes the relative font path resolve inside the application's own resources.
	/// The part after # names the font family to take from that file.
	/// </summary>
	private FontFamily m_fontFamily = new FontFamily(new Uri("pack://application:,,,/"),
		"./fonts/ProximaNovaSemibold.ttf#Proxima Nova Lt");
	private FontWeight m_fontWeight = FontWeights.Normal;
	/// <summary>
	/// The default, mouse-over and selected text brushes all start as Gray_100, so among the text
	/// brushes only the disabled one differs by default.
	/// </summary>
	private Brush m_textColorDefault = Colors.Gray_100;
	private Brush m_textColorMouseOver = Colors.Gray_100;
	private Brush m_textColorSelected = Colors.Gray_100;
	private Brush m_textColorDisabled = Colors.Gray_400;
	/// <summary>
	/// Default and selected backgrounds are both Gray_600, and mouse-over and disabled are both
	/// Gray_500. These defaults alone therefore don't tell selected from unselected, or mouse-over
	/// from disabled.
	/// </summary>
	private Brush m_background = Colors.Gray_600;
	private Brush m_backgroundMouseOver = Colors.Gray_500;
	private Brush m_backgroundSelected = Colors.Gray_600;
	private Brush m_backgroundDisabled = Colors.Gray_500;
	private bool m_isSelected;
	private string m_icon = string.Empty;
	private double m_iconFontSize = 16;
	private FontFamily m_iconFontFamily = new FontFamily(new Uri("pack://application:,,,/"),
		"./fonts/melnotro-font.ttf#melnotro-font");
	/// <summary>
	/// These three fields have no initializer, so they start at TextAlignment.Left, the enum's zero
	/// value.
	/// </summary>
	private TextAlignment m_textAlignment;
	private TextAlignment m_iconAlignment;
	private TextAlignment m_iconLocation;
	/// <summary>
	/// A GridLength built from a bare number is an absolute width in device-independent pixels,
	/// here 30, not a star or Auto size.
	/// </summary>
	private GridLength m_iconWidth = new GridLength(30);
	private Brush m_iconColorDefault = Colors.Gray_100;
	private Brush m_iconColorMouseOver = Colors.Gray_100;
	private Brush m_iconColorSelected = Colors.Gray_100;
	private Brush m_iconColorDisabled = Colors.Gray_400;
	/// <summary>
	/// With no initializer this holds ButtonResult's zero value until a caller assigns one.
	/// </summary>
	private ButtonResult m_buttonResult;
	/// <summary>
	/// Starts null. Nothing in this class creates a command, so the click action comes entirely
	/// from whoever sets ClickCommand.
	/// </summary>
	private ICommand m_clickCommand;

	public double Height
	{
		get
		{
			return this.m_height;
		}

		set
		{
			// SetProperty uses the default equality comparer and returns early on an equal value,
			// so assigning 32 again raises no event. The name is passed as a literal, so renaming
			// a property means updating its string too, or bindings wait for a name that is never
			// raised.
			this.SetProperty<double>(ref this.m_height, value, "Height");
		}
	}

	public Thickness Padding
	{
		get
		{
			return this.m_padding;
		}

		set
		{
			this.SetProperty<Thickness>(ref this.m_padding, value, "Padding");
		}
	}

	public Thickness BorderThickness
	{
		get
		{
			return this.m_borderThickness;
		}

		set
		{
			this.SetProperty<Thickness>(ref this.m_borderThickness, value, "BorderThickness");
		}
	}

	public Brush BorderBrush
	{
		get
		{
			return this.m_borderBrush;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_borderBrush, value, "BorderBrush");
		}
	}

	public CornerRadius CornerRadius
	{
		get
		{
			return this.m_cornerRadius;
		}

		set
		{
			this.SetProperty<CornerRadius>(ref this.m_cornerRadius, value, "CornerRadius");
		}
	}

	/// <summary>
	/// Only stores the flag; choosing the Selected brushes from it is left to whatever binds to
	/// this item.
	/// </summary>
	public bool IsSelected
	{
		get
		{
			return this.m_isSelected;
		}

		set
		{
			this.SetProperty<bool>(ref this.m_isSelected, value, "IsSelected");
		}
	}

	/// <summary>
	/// Starts true. Like IsSelected it is only stored, and nothing in this class stops ClickCommand
	/// from running when it is false.
	/// </summary>
	public bool IsEnabled
	{
		get
		{
			return this.m_isEnabled;
		}

		set
		{
			this.SetProperty<bool>(ref this.m_isEnabled, value, "IsEnabled");
		}
	}

	public Thickness Margin
	{
		get
		{
			return this.m_margin;
		}

		set
		{
			this.SetProperty<Thickness>(ref this.m_margin, value, "Margin");
		}
	}

	public string Text
	{
		get
		{
			return this.m_text;
		}

		set
		{
			this.SetProperty<string>(ref this.m_text, value, "Text");
		}
	}

	public TextAlignment TextAlignment
	{
		get
		{
			return this.m_textAlignment;
		}

		set
		{
			this.SetProperty<TextAlignment>(ref this.m_textAlignment, value, "TextAlignment");
		}
	}

	public Thickness TextMargin
	{
		get
		{
			return this.m_textMargin;
		}

		set
		{
			this.SetProperty<Thickness>(ref this.m_textMargin, value, "TextMargin");
		}
	}

	public double FontSize
	{
		get
		{
			return this.m_fontSize;
		}

		set
		{
			this.SetProperty<double>(ref this.m_fontSize, value, "FontSize");
		}
	}

	public FontFamily FontFamily
	{
		get
		{
			return this.m_fontFamily;
		}

		set
		{
			this.SetProperty<FontFamily>(ref this.m_fontFamily, value, "FontFamily");
		}
	}

	public FontWeight FontWeight
	{
		get
		{
			return this.m_fontWeight;
		}

		set
		{
			this.SetProperty<FontWeight>(ref this.m_fontWeight, value, "FontWeight");
		}
	}

	public Brush TextColorDefault
	{
		get
		{
			return this.m_textColorDefault;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_textColorDefault, value, "TextColorDefault");
		}
	}

	public Brush TextColorMouseOver
	{
		get
		{
			return this.m_textColorMouseOver;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_textColorMouseOver, value, "TextColorMouseOver");
		}
	}

	public Brush TextColorSelected
	{
		get
		{
			return this.m_textColorSelected;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_textColorSelected, value, "TextColorSelected");
		}
	}

	public Brush TextColorDisabled
	{
		get
		{
			return this.m_textColorDisabled;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_textColorDisabled, value, "TextColorDisabled");
		}
	}

	public Brush Background
	{
		get
		{
			return this.m_background;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_background, value, "Background");
		}
	}

	public Brush BackgroundMouseOver
	{
		get
		{
			return this.m_backgroundMouseOver;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_backgroundMouseOver, value, "BackgroundMouseOver");
		}
	}

	public Brush BackgroundSelected
	{
		get
		{
			return this.m_backgroundSelected;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_backgroundSelected, value, "BackgroundSelected");
		}
	}

	public Brush BackgroundDisabled
	{
		get
		{
			return this.m_backgroundDisabled;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_backgroundDisabled, value, "BackgroundDisabled");
		}
	}

	/// <summary>
	/// Starts as an empty string rather than null, so bindings always receive a string even when no
	/// icon is set.
	/// </summary>
	public string Icon
	{
		get
		{
			return this.m_icon;
		}

		set
		{
			this.SetProperty<string>(ref this.m_icon, value, "Icon");
		}
	}

	public double IconFontSize
	{
		get
		{
			return this.m_iconFontSize;
		}

		set
		{
			this.SetProperty<double>(ref this.m_iconFontSize, value, "IconFontSize");
		}
	}

	public FontFamily IconFontFamily
	{
		get
		{
			return this.m_iconFontFamily;
		}

		set
		{
			this.SetProperty<FontFamily>(ref this.m_iconFontFamily, value, "IconFontFamily");
		}
	}

	public TextAlignment IconAlignment
	{
		get
		{
			return this.m_iconAlignment;
		}

		set
		{
			this.SetProperty<TextAlignment>(ref this.m_iconAlignment, value, "IconAlignment");
		}
	}

	public TextAlignment IconLocation
	{
		get
		{
			return this.m_iconLocation;
		}

		set
		{
			this.SetProperty<TextAlignment>(ref this.m_iconLocation, value, "IconLocation");
		}
	}

	public GridLength IconWidth
	{
		get
		{
			return this.m_iconWidth;
		}

		set
		{
			this.SetProperty<GridLength>(ref this.m_iconWidth, value, "IconWidth");
		}
	}

	public Brush IconColorDefault
	{
		get
		{
			return this.m_iconColorDefault;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_iconColorDefault, value, "IconColorDefault");
		}
	}

	public Brush IconColorMouseOver
	{
		get
		{
			return this.m_iconColorMouseOver;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_iconColorMouseOver, value, "IconColorMouseOver");
		}
	}

	public Brush IconColorSelected
	{
		get
		{
			return this.m_iconColorSelected;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_iconColorSelected, value, "IconColorSelected");
		}
	}

	public Brush IconColorDisabled
	{
		get
		{
			return this.m_iconColorDisabled;
		}

		set
		{
			this.SetProperty<Brush>(ref this.m_iconColorDisabled, value, "IconColorDisabled");
		}
	}

	public ButtonResult ButtonResult
	{
		get
		{
			return this.m_buttonResult;
		}

		set
		{
			this.SetProperty<ButtonResult>(ref this.m_buttonResult, value, "ButtonResult");
		}
	}

	/// <summary>
	/// Replacing the command raises PropertyChanged like any other property, so a bound control
	/// picks up the new command without the item being rebuilt.
	/// </summary>
	public ICommand ClickCommand
	{
		get
		{
			return this.m_clickCommand;
		}

		set
		{
			this.SetProperty<ICommand>(ref this.m_clickCommand, value, "ClickCommand");
		}
	}
}
