<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<title>#getCaption("Title")#</title>
</head>
<body>
<h1>#getCaption("Title")#</h1>
<form method="post" action="#lnk_Path#">
<input type="hidden" name="lnk_Wizard_Step" value="#lnk_Wizard_Step#">
#if lnk_Wizard_Step=="diagnostics"#
<h2>#getCaption("Diagnostics")#</h2>
<table>
<tr><td>#getCaption("AspNetVersion")#</td><td>#asp_net_version#</td><td>#asp_net_support#</td></tr>
<tr><td>#getCaption("SchemaScript")#</td><td>#schema_script#</td><td>#schema_script_avaliable#</td></tr>
<tr><td>#getCaption("DataScript")#</td><td>#data_script#</td><td>#data_script_avaliable#</td></tr>
<tr><td>#getCaption("SettingWriteable")#</td><td>#setting_file#</td><td>#setting_writeable#</td></tr>
<tr><td>#getCaption("TemporaryWriteable")#</td><td>#temporary_directory#</td><td>#temporary_writeable#</td></tr>
<tr><td>#getCaption("DatabaseExist")#</td><td></td><td>#database_exist#</td></tr>
</table>
<p>#getCaption("Language")# <select name="lnk_LOGON_LANG"><option value="eng">English</option></select></p>
#endif#
#if lnk_Wizard_Step=="databasesetting"#
<h2>#getCaption("DatabaseSetting")#</h2>
<p>#databasesetting_message#</p>
<table>
<tr><td>#getCaption("DatabaseHost")#</td><td><input name="lnk_database_host" value="#lnk_database_host#"></td></tr>
<tr><td>#getCaption("DatabaseName")#</td><td><input name="lnk_database_name" value="#lnk_database_name#"></td></tr>
<tr><td>#getCaption("DatabaseUsername")#</td><td><input name="lnk_database_username" value="#lnk_database_username#"></td></tr>
<tr><td>#getCaption("DatabasePassword")#</td><td><input type="password" name="lnk_database_password" value="#lnk_database_password#"></td></tr>
<tr><td>#getCaption("AdminUser")#</td><td><input name="lnk_admin_user" value="#lnk_admin_user#"></td></tr>
<tr><td>#getCaption("AdminPassword")#</td><td><input type="password" name="lnk_admin_password" value="#lnk_admin_password#"></td></tr>
<tr><td>#getCaption("AdminPassword2")#</td><td><input type="password" name="lnk_admin_password2" value="#lnk_admin_password2#"></td></tr>
</table>
#endif#
#if lnk_Wizard_Step=="databaseschema"#
<h2>#getCaption("DatabaseSchema")#</h2>
<p>#getCaption("DatabaseSchemaText")# #schema_script#</p>
<p>#getCaption("SqlOk")# #SQL_OK#, #getCaption("SqlError")# #SQL_ERROR#</p>
#endif#
#if lnk_Wizard_Step=="databasedata"#
<h2>#getCaption("DatabaseData")#</h2>
<p>#getCaption("DatabaseDataText")# #data_script#</p>
<p>#getCaption("SqlOk")# #SQL_OK#, #getCaption("SqlError")# #SQL_ERROR#</p>
#endif#
#if lnk_Wizard_Step=="final"#
<h2>#getCaption("Final")#</h2>
<p>#getCaption("FinalText")# #setting_file#</p>
#endif#
<p><input type="submit" name="lnk_Prev_Step" value="#getCaption("Prev")#"> <input type="submit" name="lnk_Next_Step" value="#getCaption("Next")#"></p>
</form>
</body>
</html>
