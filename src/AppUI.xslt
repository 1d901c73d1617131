<?xml version="1.0" encoding="utf-8"?>
<!--
  CorelDRAW add-in UI configuration, applied to the application's UI when CorelDRAW loads the
  add-in from Addons\TorroLix. It registers a docker that hosts TorroLix.DockerUI from
  TorroLix.dll (CorelDRAW creates it with its Application object) and a button that opens and
  closes that docker; UserUI.xslt puts the button in the Window > Dockers menu.
-->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:frmwrk="Corel Framework Data"
                exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true"/>
  </frmwrk:uiconfig>

  <!-- Everything else is copied as it is. -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <!-- The command that opens and closes the docker. -->
      <itemData guid="fd0bfb40-95f5-44aa-b159-f2d9e1e5424e" type="checkButton"
                check="*Docker('32370969-3557-4feb-bb03-9d05ccf60bcc')"
                userCaption="TorroLix" enable="true"/>
      <!-- The WPF control inside the docker. -->
      <itemData guid="6b95884e-cb42-4298-803e-676914c26326" type="wpfhost"
                hostedType="Addons\TorroLix\TorroLix.dll,TorroLix.DockerUI"
                enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="32370969-3557-4feb-bb03-9d05ccf60bcc" userCaption="TorroLix"
                  wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="6b95884e-cb42-4298-803e-676914c26326"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
