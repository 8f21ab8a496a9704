W.lang = "en";
W.toolbarVisible = 1;
