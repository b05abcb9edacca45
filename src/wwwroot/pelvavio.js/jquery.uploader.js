/*
 * jquery.uploader.js
 * 配合 <uploader> 标签使用: 选择文件后以 multipart/form-data 提交到 data-uploader-action,
 * 完成后在 label 上触发 uploaded 事件, 参数为服务器返回的 UploaderResult.
 */
(function ($) {
    $.fn.uploader = function () {
        return this.on('change', '[data-role="uploader-fileinput"]', function () {
            var $label = $(this).closest('[data-role="uploader"]');
            var files = $label.attr('data-uploader-multiple') === 'true' ? this.files : Array.prototype.slice.call(this.files, 0, 1);
            if (!files.length) {
                return;
            }
            var data = new FormData();
            $.each(files, function (i, file) {
                data.append('file', file);
            });
            var action = $label.attr('data-uploader-action');
            $.ajax({
                url: action + (action.indexOf('?') < 0 ? '?' : '&') + 'ext=' + encodeURIComponent($label.attr('data-uploader-ext')),
                type: 'POST',
                data: data,
                processData: false,
                contentType: false,
                dataType: 'json'
            }).done(function (result) {
                $label.trigger('uploaded', [result]);
            }).fail(function (xhr) {
                $label.trigger('uploaded', [{ err: 1, errMessage: xhr.statusText }]);
            });
        });
    };

    $(function () {
        $('[data-role="uploader"]').uploader();
    });
})(jQuery);
