/*
 * Response kinds valued 0 to 20 by position; shared names do not share numbers with WSMessageType,
 * e.g. TEXT_CHANGED is 14 here but 26 there.
 */
namespace PDFSigningApp.Interfaces
{
    enum WSResponseType
    {
        GET_WIDTH,
        GET_HEIGHT,
        GET_IS_VISIBLE,
        GET_SIG_CANVAS_IMAGE,
        SET_LINE,
        SET_RECT,
        SIG_CLEAN,
        SIG_CANCEL,
        SIG_OK,
        SIG_BUTTON_CLICK,
        LIVE_IMAGE,
        PHOTO_IMAGE,
        TEXT_OK,
        TEXT_CANCEL,
        TEXT_CHANGED,
        TEXT_BUTTON_CLICK,
        STATUS,
        SCROLL_CHANGED,
        ZOOM_CHANGED,
        AUTH_CHALLENGE,
        CHECKBOX_CHANGED,
    }
}
