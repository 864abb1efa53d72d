// Stand-in for the tag library's error codes.
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.TagIngestion
{
    public static class TagErrorCodes
    {
        public static readonly ErrorCode TagsListCannotBeEmptyOrNull =
            new ErrorCode(-251201, "TagsListCannotBeEmptyOrNull", "The tag list cannot be empty or null.");
        public static readonly ErrorCode WrongUser =
            new ErrorCode(-251202, "WrongUser", "The subscription belongs to another user.");
        public static readonly ErrorCode TagInfoServiceFailedToRespond =
            new ErrorCode(-251203, "TagInfoServiceFailedToRespond", "The tag service did not respond.");
        public static readonly ErrorCode TagCurrentValueServiceFailedToRespond =
            new ErrorCode(-251204, "TagCurrentValueServiceFailedToRespond", "The current value service did not respond.");
    }
}
