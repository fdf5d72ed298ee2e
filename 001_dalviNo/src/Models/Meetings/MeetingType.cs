/*
 * A bindable pair of meeting family and subtype; both setters go through Prism's SetProperty,
 * which raises PropertyChanged only when the value actually changes.
 */
using Prism.Mvvm;

namespace dalviNo.Models.Meetings;

public class MeetingType : BindableBase
{
    private MeetingFamily m_family;
    private MeetingSubType m_subType;

    public MeetingFamily Family
    {
        get => m_family;
        set => SetProperty(ref m_family, value);
    }

    public MeetingSubType SubType
    {
        get => m_subType;
        set => SetProperty(ref m_subType, value);
    }

    public MeetingType(MeetingFamily family, MeetingSubType subType)
    {
        Family = family;
        SubType = subType;
    }
}
