/*
 * Message kinds with implicit values 0 to 38 in declaration order, e.g. ADD_PAGE_PICTURE is 0 and
 * REMOVE_SIG_PLACEHOLDER is 38; inserting or reordering members renumbers every later one, which
 * breaks anything that stores or exchanges the numbers. Many names echo methods of IClientDoc,
 * IClientSig, IClientText and IClientCamera.
 */
namespace PDFSigningApp.Interfaces
{
    enum WSMessageType
    {
        ADD_PAGE_PICTURE,
        ADD_SIG_PICTURE,
        ADD_SIG_PLACEHOLDER,
        SET_PANEL_HEIGHT,
        SET_PANEL_WIDTH,
        SET_MARKER_LINE,
        CLEAR_MARKER,
        OPEN_MARKETING,
        SCROLL_CHANGED,
        SHOW,
        HIDE,
        CLOSE,
        RESET,
        SHOW_CLIENT_SIG,
        GET_SIG_WIDTH,
        GET_SIG_HEIGHT,
        GET_SIG_IS_VISIBLE,
        GET_SIG_CANVAS_IMAGE,
        CLEAN_SIG_WINDOW,
        HIDE_CLIENT_SIG,
        CLOSE_CLIENT_SIG,
        OPEN_CAMERA,
        CLOSE_CAMERA,
        TAKE_PICTURE,
        SHOW_CLIENT_TEXT,
        CLOSE_CLIENT_TEXT,
        TEXT_CHANGED,
        ADD_TEXT_BUTTON,
        SET_TEXT_VALUE,
        SET_SIGNATURE_BACKGROUND,
        SET_ZOOM_LEVEL,
        GET_KIOSK_MODE,
        AUTH_CHALLENGE,
        SET_URL,
        ADD_CHECKBOX,
        SET_CHECKBOX_VALUE,
        ADD_STAMP_ANNOTATION,
        REMOVE_STAMP_ANNOTATION,
        REMOVE_SIG_PLACEHOLDER,
    }
}
